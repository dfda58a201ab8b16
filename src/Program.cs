using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using System.Xml;
using System.Data.SqlTypes;

namespace GetXmlOnClient
{
	// This demo introduces the XmlReader-based methods for retrieving 
	// typed XmlReader from SqlDataReader, as well as XmlReaders directly
	// from commands that execute FOR XML queries.

	// It also introduces the SqlCommand.ExecuteXmlReader method.

	class Program
	{
		/// <summary>
		/// AddARow must run before GetXMLColumn2, because it inserts the row into xmltest that
		/// GetXMLColumn2 then reads.
		/// </summary>
		static void Main(string[] args)
		{
			// This first sample shows the GetSqlXml() and CreateReader() methods. 
			// It displays the contents of an xml column from SQL Server, round-tripping
			// it through .NET.

			GetXMLColumn();
			AddARow();
			GetXMLColumn2();
			InsertXMLFromClient();
			UseExecXmlReader();
            UseProviderSpecificTypes();


		}

		private static void GetXMLColumn()
		{
			string connectString = GetConnectStringFromConfigFile();
				using ( SqlConnection conn = new SqlConnection(connectString))
				{
					using (SqlCommand cmd = new SqlCommand("select * from xmltab", conn))
					{
						conn.Open();
						// The reader is not in its own using block, so it is closed only when the
						// connection is disposed.
						SqlDataReader reader = cmd.ExecuteReader();
                    DataTable schema =  reader.GetSchemaTable();
						// This code demonstrates how to retrieve an XML column as an 
						// XmlReader. Since the column type is XML, we can use the SqlDataReader.GetSqlXml()
						// method to get the column contents as a SqlXml object, from which we
						// can obtain an XmlReader.

						// We can pass this XmlReader to methods that expect XmlReader parameters.
						while (reader.Read())
						{
							
							// Ordinal 1 comes from "select *", so this depends on the table's
							// column order, and that column must be of type xml or GetSqlXml
							// throws.
							SqlXml sqlXml = reader.GetSqlXml(1);
							XmlReader myReader = sqlXml.CreateReader();
							// Read() moves the reader off its initial state onto the first node;
							// without it ReadOuterXml() returns an empty string.
							myReader.Read();
                               Console.WriteLine( myReader.ReadOuterXml() );
								
						}
						
					}  // end using SqlCommand 
				}  // end using SqlConnection
		}

		private static void AddARow()
		{
			string connectString = GetConnectStringFromConfigFile();
				using (SqlConnection conn = new SqlConnection(connectString))
				{
					string insertStatement = "INSERT xmltest(xmlcol) VALUES(@x)";
					using (SqlCommand cmd = new SqlCommand(insertStatement, conn))
					{
						conn.Open();
						// Declare a parameter of SqlDbType XML
						cmd.Parameters.Add("@x", SqlDbType.Xml);

						// Get an XmlReader object to the document
						using XmlReader myReader = XmlReader.Create("somexml.xml");

						// Set the parameter value
						// The XmlReader is wrapped in a SqlXml object for this purpose.
						cmd.Parameters[0].Value = new SqlXml(myReader);
						// This holds the number of rows inserted.
						int rows = cmd.ExecuteNonQuery();

					} // using cmd disposed and closed
				}// using conn disposed and closed
		}

		private static void GetXMLColumn2()
		{
				string connectString = GetConnectStringFromConfigFile();
					using (SqlConnection conn = new SqlConnection(connectString))
					{
						using (SqlCommand cmd = new SqlCommand("select * from xmltest", conn))
						{
							conn.Open();
							SqlDataReader reader = cmd.ExecuteReader();
							reader.Read();
							// This shows the runtime type that the plain indexer returns for
							// column 1.
							Console.WriteLine( reader[1].GetType() );
							XmlReader rdr = reader.GetXmlReader(1);
							string textual = (string) reader[1];
						}  // using cmd is disposed and closed
					}  // using conn is disposed and closed
			

		}


		private static void InsertXMLFromClient()
		{
			string connectString = GetConnectStringFromConfigFile();
				using (SqlConnection conn = new SqlConnection(connectString))
				{
					string insertString = "INSERT xmltab (xmlcol) VALUES(@x)";

					using (SqlCommand cmd1 = new SqlCommand(insertString, conn))
                   
					using (SqlCommand cmd2 = new SqlCommand("insert_xml", conn))
					{

						string mydoc = "<somedoc/>";

						conn.Open();

						// This command instance uses the T-SQL language
						cmd1.Parameters.Add("@x", SqlDbType.NVarChar);
						// Sent as NVarChar, the text is only converted to XML by the server when
						// it is stored into xmlcol.
						cmd1.Parameters[0].Value = mydoc;
						cmd1.ExecuteNonQuery();
                       

						// This command instance calls a stored procedure. Notice that the SqlDbType.Xml parameter is created
						// using the same semantics as the SqlDbType.NVarChar parameter.
						cmd2.CommandType = CommandType.StoredProcedure;
						cmd2.Parameters.Add("@x", SqlDbType.Xml);
						// The Xml parameter takes a plain string here, so the server has to parse
						// the text as XML and the insert fails if it is not well formed.
						cmd2.Parameters[0].Value = mydoc;
						cmd2.ExecuteNonQuery();
					}  // using cmd2 and cmd1 disposed and closed
				}  // using conn disposed and closed

		}

        // Introduces Command.ExecuteXmlReader()
        private static void UseExecXmlReader()
        {
            string connectString = GetConnectStringFromConfigFile();
                using (SqlConnection conn = new SqlConnection(connectString))
                {

                    // case 1 - the returned XML is wrapped in a root element
                    using (SqlCommand cmd1 = new SqlCommand("SELECT * FROM pubs..authors FOR XML AUTO,ROOT('root')", conn)) 
                   
                    // case 2 - same as case 1, but inserts no root element
                    using (SqlCommand cmd2 = new SqlCommand("SELECT * FROM pubs..authors FOR XML AUTO", conn))
                    
                    using (SqlCommand cmd3 = new SqlCommand("SELECT xmlcol FROM xmltab", conn))
                    {
                        conn.Open();
                        XmlReader xr1 = cmd1.ExecuteXmlReader();
                        // You have to close the reader, before you can close the connection
                        xr1.Close();
                        XmlReader xr2 = cmd2.ExecuteXmlReader();
                        // The case 2 reader returns a sequence of elements with no single root.
                        xr2.Close();
                        XmlReader xr3 = cmd3.ExecuteXmlReader();
                        xr3.Close();
                    }  // using are disposed and closed   
                }  // using conn is disposed and closed

        }

        private static void UseProviderSpecificTypes()
        {
            // The connection is created outside the using statement, but the using (conn) below
            // still disposes it.
            SqlConnection conn = new SqlConnection("server=.;integrated security=sspi;database=adventureworks");

            using (conn)
            {
                using (SqlCommand cmd = new SqlCommand("select additionalcontactinfo from person.Contact", conn))
                {
                    conn.Open();
                    SqlDataReader rdr = cmd.ExecuteReader();
                    rdr.Read();
                    // This prints the SqlClient type of column 0 rather than the CLR type that
                    // GetFieldType would report.
                    Console.WriteLine(rdr.GetProviderSpecificFieldType(0));
                    // The provider-specific value keeps the SqlTypes form of the column instead of
                    // converting it to a CLR value.
                    object o = rdr.GetProviderSpecificValue(0);
                    System.Console.WriteLine(o);
                }
            }
        }


		private static string GetConnectStringFromConfigFile()
		{
			// Every method except UseProviderSpecificTypes connects through this string to the xmldb database on
			// the local server.
			return "server=.;integrated security=true;database=xmldb";
		}


	}
}
