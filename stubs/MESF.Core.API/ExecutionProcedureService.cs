// Stand-in for the MESF.Core.API execution service: runs the named procedure as a PostgreSQL
// function on the database that ConnectionStrings:MESF names.
using MESF.Core.API.Models;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace MESF.Core.API.Services;

public class ExecutionProcedureService
{
    private readonly string _connectionString;

    public ExecutionProcedureService(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("MESF")
            ?? throw new InvalidOperationException("ConnectionStrings:MESF is not configured.");
    }

    /// <summary>
    /// Runs "SCHEMA.Name" as SELECT * FROM schema.name(arg => $1, ...). Names are quoted as
    /// identifiers, in lower case as unquoted names are stored; values go as command parameters.
    /// </summary>
    public ExecuteResponse ExecuteWithoutUser(ExecuteRequest request)
    {
        string function = string.Join(".", request.Method.Split('.').Select(Quote));
        string arguments = string.Join(", ", request.Parameters.Select((p, i) => $"{Quote(p.Name)} => ${i + 1}"));

        using var connection = new NpgsqlConnection(_connectionString);
        connection.Open();
        using var command = new NpgsqlCommand($"SELECT * FROM {function}({arguments})", connection);
        foreach (var parameter in request.Parameters)
        {
            command.Parameters.Add(new NpgsqlParameter { Value = parameter.Value ?? DBNull.Value });
        }

        var response = new ExecuteResponse();
        using var reader = command.ExecuteReader();
        do
        {
            var table = new ResultTable();
            while (reader.Read())
            {
                var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = reader.GetValue(i);
                }
                table.Rows.Add(row);
            }
            response.Tables.Add(table);
        } while (reader.NextResult());

        return response;
    }

    private static string Quote(string name) => $"\"{name.ToLowerInvariant().Replace("\"", "\"\"")}\"";
}
