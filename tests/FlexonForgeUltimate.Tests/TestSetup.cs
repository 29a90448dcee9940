/*
 * Test setup: points SettingsStore at a fresh temporary data folder before any test touches it,
 * runs the tests one at a time (the store's files are shared), and gives each test a scratch folder.
 */
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

namespace FlexonForgeUltimate.Tests;

static class TestSetup
{
    [ModuleInitializer]
    internal static void UseTemporaryData()=>Environment.SetEnvironmentVariable("FLEXONFORGE_DATA",Directory.CreateTempSubdirectory("flexonforge-data-").FullName);
}

public abstract class ScratchFolder : IDisposable
{
    protected readonly string Dir=Directory.CreateTempSubdirectory("flexonforge-test-").FullName;
    protected readonly FlexonEngine Engine=new();
    protected string PathOf(string name)=>Path.Combine(Dir,name);
    protected string Write(string name,string text){var p=PathOf(name);Directory.CreateDirectory(Path.GetDirectoryName(p)!);File.WriteAllText(p,text);return p;}
    public void Dispose()=>Directory.Delete(Dir,true);
}
