// Stand-in for the maker's Gemstone.Data library, which is not served: only the members this program
// calls, written from its callers. The ADO.NET provider is loaded by the name in the data provider string.
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Gemstone.Data;

/// <summary>
/// An open database connection of the ADO.NET provider named by a data provider string.
/// </summary>
public class AdoDataConnection : IDisposable
{
    private readonly IDbConnection m_connection;

    /// <summary>
    /// Opens a connection of the type named by <c>AssemblyName=...; ConnectionType=...</c> in <paramref name="dataProviderString"/>.
    /// </summary>
    public AdoDataConnection(string connectionString, string dataProviderString)
    {
        DbConnectionStringBuilder provider = new() { ConnectionString = dataProviderString };
        Type connectionType = Assembly.Load(new AssemblyName((string)provider["AssemblyName"])).GetType((string)provider["ConnectionType"], true)!;

        m_connection = (IDbConnection)Activator.CreateInstance(connectionType)!;
        m_connection.ConnectionString = connectionString;
        m_connection.Open();
    }

    /// <summary>
    /// Runs a query and returns its rows.
    /// </summary>
    public DataTable RetrieveData(string sql)
    {
        using IDbCommand command = CreateCommand(sql, []);
        using IDataReader reader = command.ExecuteReader();
        DataTable table = new();
        table.Load(reader);
        return table;
    }

    /// <summary>
    /// Runs a statement whose <c>{0}</c>, <c>{1}</c>... placeholders take the given values as parameters.
    /// </summary>
    public int ExecuteNonQuery(string sql, params object[] parameters)
    {
        using IDbCommand command = CreateCommand(sql, parameters);
        return command.ExecuteNonQuery();
    }

    public void Dispose() => m_connection.Dispose();

    private IDbCommand CreateCommand(string sql, object[] parameters)
    {
        IDbCommand command = m_connection.CreateCommand();
        command.CommandText = Regex.Replace(sql, @"\{(\d+)\}", "@p$1");

        for (int i = 0; i < parameters.Length; i++)
        {
            IDbDataParameter parameter = command.CreateParameter();
            parameter.ParameterName = $"@p{i}";
            parameter.Value = parameters[i] ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        return command;
    }
}
