/*
 * Checks a decoded package against a JSON Schema by handing both to JsonSchema.Net: evaluates with
 * list output and returns one line for each failed keyword, naming the instance location and the
 * package's message; the list is empty when the instance conforms.
 */
using System.Text.Json;
using Json.Schema;

namespace FlexonForgeUltimate;

public static class JsonSchemaValidator
{
    /// <summary>
    /// Each schema is built into a registry of its own, so a schema with an $id can be validated
    /// again. A schema that is not a schema throws.
    /// </summary>
    public static List<string> Validate(JsonElement instance,JsonElement schema)
    {
        var results=JsonSchema.Build(schema,new BuildOptions{SchemaRegistry=new SchemaRegistry()}).Evaluate(instance,new EvaluationOptions{OutputFormat=OutputFormat.List});
        return (results.Details??[]).Where(d=>d.Errors!=null).SelectMany(d=>d.Errors!.Select(e=>$"{(d.InstanceLocation.ToString() is ""?"(root)":d.InstanceLocation)}: {e.Value}")).ToList();
    }
}
