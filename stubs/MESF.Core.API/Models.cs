// Stand-in for the MESF.Core.API request and result models, with only the members the service uses.
namespace MESF.Core.API.Models;

/// <summary>
/// A procedure call: Method is "SCHEMA.Name", each parameter a named argument.
/// </summary>
public class ExecuteRequest
{
    public string Method { get; set; } = "";
    public List<Parameter> Parameters { get; set; } = [];
}

public class Parameter
{
    public string Name { get; set; } = "";
    public object? Value { get; set; }
}

/// <summary>
/// The result sets of one call, in the order the procedure returned them.
/// </summary>
public class ExecuteResponse
{
    public List<ResultTable> Tables { get; } = [];
}

/// <summary>
/// Each row maps a column name, in any letter case, to its value; SQL NULL is DBNull.Value.
/// </summary>
public class ResultTable
{
    public List<Dictionary<string, object>> Rows { get; } = [];
}
