/*
 * Calls each private static job method of GetXmlOnClient.Program by reflection, captures what it
 * writes to the console, and compares that output, or the xml rows the job leaves behind, with
 * rows read back from the server started once in the static constructor. Tables keep their rows
 * across tests, so the checks look only at the last or newly added rows.
 */
using System.Data.SqlClient;
using System.Reflection;
using Xunit;

// One test a job of GetXmlOnClient.Program, run against the SQL Server stand-in loaded with xmldb.sql.
public class JobTests
{
	static JobTests() => new SqlStandIn("xmldb.sql").Start();

	static string[] Run(string job)
	{
		var o = new StringWriter();
		// Console output stays redirected after the call, and each Run installs a fresh writer.
		Console.SetOut(o);
		Type.GetType("GetXmlOnClient.Program, GetXmlOnClient").GetMethod(job, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
		return o.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
	}

	static List<string> Rows(string table)
	{
		using var conn = new SqlConnection("server=.;integrated security=true;database=xmldb");
		conn.Open();
		var reader = new SqlCommand("SELECT xmlcol FROM " + table, conn).ExecuteReader();
		var rows = new List<string>();
		while (reader.Read()) rows.Add(reader.GetString(0));
		return rows;
	}

	[Fact] public void GetXMLColumnPrintsEachRowOfXmltab() => Assert.Equal(Rows("xmltab"), Run("GetXMLColumn"));

	[Fact] public void AddARowStoresSomexml() { Run("AddARow"); Assert.Equal(File.ReadAllText("somexml.xml").Trim(), Rows("xmltest")[^1]); }

	[Fact] public void GetXMLColumn2PrintsSystemString() { Run("AddARow"); Assert.Equal(["System.String"], Run("GetXMLColumn2")); }

	[Fact] public void InsertXMLFromClientAddsTwoSomedocRows() { int n = Rows("xmltab").Count; Run("InsertXMLFromClient"); Assert.Equal(["<somedoc />", "<somedoc />"], Rows("xmltab").Skip(n)); }

	/// <summary>
	/// Passes as long as the job throws nothing.
	/// </summary>
	[Fact] public void UseExecXmlReaderRunsItsThreeCommands() => Run("UseExecXmlReader");

	[Fact] public void UseProviderSpecificTypesPrintsTheSqlXmlType() => Assert.Equal(["System.Data.SqlTypes.SqlXml", "System.Data.SqlTypes.SqlXml"], Run("UseProviderSpecificTypes"));
}
