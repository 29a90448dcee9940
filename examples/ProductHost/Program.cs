/*
 * A minimal host for ProductAdapter: prints the product's strings and tool catalogue, scans the
 * folder given as the first argument and prints each finding, then asks the adapter to run the
 * first tool and prints its answer.
 */
using FlexonForgeUltimate;

var folder=args.Length>0?args[0]:Environment.CurrentDirectory;
IProductAdapter adapter=new ProductAdapter();
Console.WriteLine($"{adapter.Product} ({adapter.Brand}) - {adapter.Tagline}");
Console.WriteLine(adapter.InventoryTitle);
foreach(var tool in adapter.Tools)Console.WriteLine($"  tool {tool.Id}: {tool.Title}{(tool.Mutates?" (mutates)":"")}");
var snapshot=await adapter.ScanAsync(new ForgeSettings{Root=folder});
if(snapshot.Error!=null)Console.WriteLine("Scan error: "+snapshot.Error);
foreach(var f in snapshot.Findings)Console.WriteLine($"  [{f.Category}] {f.Name} = {f.Value} ({f.Risk})");
var run=await adapter.RunAsync(adapter.Tools[0].Id,snapshot.Findings.FirstOrDefault()??new("","","","","","",""),new ForgeSettings{Root=folder});
Console.WriteLine($"Run {adapter.Tools[0].Id}: {run.Message}");
