// Stand-in for SQL Server: a TDS server on 127.0.0.1:1433 that runs, on tables kept in memory, the statements
// that src/Program.cs and src/xmldb.sql use (CREATE TABLE, CREATE PROCEDURE, INSERT, SELECT [FOR XML AUTO]).
// It accepts any login without checking it; anything else it answers with an error.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Answers TDS sessions on loopback port 1433, one thread each, with fixed prelogin and login
/// replies, and runs batches and RPC calls under one lock on tables and procedures held in memory,
/// loaded from a script of one statement a line.
/// </summary>
public class SqlStandIn
{
	class Table { public List<string> Names = new(), Types = new(); public List<object[]> Rows = new(); public int Next = 1; }
	readonly Dictionary<string, Table> tables = new(StringComparer.OrdinalIgnoreCase);
	readonly Dictionary<string, string> procs = new(StringComparer.OrdinalIgnoreCase);
	const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.Singleline;

	public static void Main(string[] args) => new SqlStandIn(args[0]).Start().Join();

	public SqlStandIn(string script)
	{
		foreach (var line in File.ReadAllLines(script))
			if (line.Trim() != "") Exec(line, new(), new BinaryWriter(Stream.Null));
	}

	public Thread Start()
	{
		var listener = new TcpListener(IPAddress.Loopback, 1433);
		listener.Start();
		var t = new Thread(() => { while (true) { var c = listener.AcceptTcpClient(); new Thread(() => Session(c)) { IsBackground = true }.Start(); } }) { IsBackground = true };
		t.Start();
		return t;
	}

	void Session(TcpClient c)
	{
		using (c) try
		{
			var s = c.GetStream();
			while (true)
			{
				// A message is one or more packets: 8-byte header (type, status, big-endian length), the last with status bit 1.
				var m = new MemoryStream(); byte[] h;
				do { h = Fill(s, 8); m.Write(Fill(s, (h[2] << 8 | h[3]) - 8)); } while ((h[1] & 1) == 0);
				var o = new MemoryStream(); var w = new BinaryWriter(o);
				if (h[0] == 0x12) o.Write([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2]); // PRELOGIN: VERSION, ENCRYPTION not supported
				else if (h[0] == 0x10) { o.Write([0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0]); Done(w, 0xFD, 0, 0); } // ENVCHANGE collation, LOGINACK
				else
				{
					int status = 0x10, n = 0;
					try { lock (tables) n = Run(h[0], m.ToArray(), w); }
					catch (Exception e) { Error(w, e.Message); status = 2; }
					Done(w, h[0] == 3 ? 0xFE : 0xFD, status, n);
				}
				var d = o.ToArray();
				for (int i = 0; i < d.Length; i += 4088)
				{
					int k = Math.Min(4088, d.Length - i);
					s.Write([4, (byte)(i + k == d.Length ? 1 : 0), (byte)((k + 8) >> 8), (byte)(k + 8), 0, 0, 1, 0]);
					s.Write(d, i, k);
				}
			}
		}
		catch (IOException) { }
	}

	static byte[] Fill(Stream s, int n) { var b = new byte[n]; s.ReadExactly(b); return b; }

	// SQL batch (1) or RPC (3), after ALL_HEADERS: the statement text, or a procedure with its parameters.
	int Run(int type, byte[] m, BinaryWriter w)
	{
		var r = new BinaryReader(new MemoryStream(m));
		r.ReadBytes(r.ReadInt32() - 4);
		if (type == 1) return Exec(Encoding.Unicode.GetString(r.ReadBytes(m.Length)), new(), w);
		if (type != 3) throw new Exception("Request type not supported: " + type);
		int len = r.ReadUInt16();
		string proc = len == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(len * 2));
		r.ReadUInt16();
		var ps = new List<(string Name, object Value)>();
		while (r.BaseStream.Position < m.Length)
		{
			string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
			r.ReadByte();
			int t = r.ReadByte();
			if (t == 0xF1 && r.ReadByte() == 0) ps.Add((name, Plp(r)));
			else if (t == 0xE7)
			{
				int max = r.ReadUInt16(); r.ReadBytes(5);
				if (max == 0xFFFF) ps.Add((name, Plp(r)));
				else { int n = r.ReadUInt16(); ps.Add((name, n == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(n)))); }
			}
			else throw new Exception("Parameter type not supported: " + t);
		}
		if (proc == "#10") return Exec((string)ps[0].Value, ps.Skip(2).ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase), w); // sp_executesql
		if (!procs.TryGetValue(Last(proc), out var body)) throw new Exception("Could not find stored procedure '" + proc + "'.");
		return Exec(body, ps.ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase), w);
	}

	static string Plp(BinaryReader r)
	{
		if (r.ReadInt64() == -1) return null;
		var b = new MemoryStream();
		for (int n; (n = r.ReadInt32()) > 0;) b.Write(r.ReadBytes(n));
		return Encoding.Unicode.GetString(b.ToArray());
	}

	int Exec(string sql, Dictionary<string, object> p, BinaryWriter w)
	{
		Match m;
		if ((m = Regex.Match(sql, @"^\s*CREATE\s+TABLE\s+([\w.]+)\s*\((.*)\)\s*$", O)).Success)
		{
			// A second CREATE TABLE of the same name silently replaces the table and its rows
			// here, where SQL Server fails because the object already exists.
			var t = tables[Last(m.Groups[1].Value)] = new Table();
			foreach (Match c in Regex.Matches(m.Groups[2].Value, @"(\w+)\s+([^,]*)")) { t.Names.Add(c.Groups[1].Value); t.Types.Add(c.Groups[2].Value.Trim().ToLower()); }
			return 0;
		}
		// The body is kept as text with its parameter list unchecked, where SQL Server rejects a
		// name already in use.
		if ((m = Regex.Match(sql, @"^\s*CREATE\s+PROC\w*\s+([\w.]+).*?\sAS\s+(.*)$", O)).Success) { procs[Last(m.Groups[1].Value)] = m.Groups[2].Value; return 0; }
		if ((m = Regex.Match(sql, @"^\s*INSERT\s+(?:INTO\s+)?([\w.]+)\s*(?:\(([^)]*)\))?\s*VALUES\s*\((.*)\)\s*$", O)).Success)
		{
			var t = Find(m.Groups[1].Value);
			int id = t.Types.FindIndex(x => x.Contains("identity"));
			var cols = m.Groups[2].Success ? Columns(t, m.Groups[2].Value) : Enumerable.Range(0, t.Names.Count).Where(i => i != id).ToArray();
			var vals = Regex.Matches(m.Groups[3].Value, @"'((?:[^']|'')*)'|@\w+")
				.Select(v => v.Groups[1].Success ? v.Groups[1].Value.Replace("''", "'") : p[v.Value]).ToList();
			if (vals.Count != cols.Length) throw new Exception("Column name or number of supplied values does not match table definition.");
			var row = new object[t.Names.Count];
			for (int i = 0; i < cols.Length; i++)
			{
				string v = vals[i]?.ToString();
				row[cols[i]] = v == null ? null : t.Types[cols[i]] == "xml" ? Xml(v) : v;
			}
			// Identity values here always start at 1 and step by 1, ignoring any seed or increment
			// in the column type.
			if (id >= 0) row[id] = t.Next++;
			t.Rows.Add(row);
			return 1;
		}
		if ((m = Regex.Match(sql, @"^\s*SELECT\s+(.+?)\s+FROM\s+([\w.]+)\s*(FOR\s+XML\s+AUTO\s*(?:,\s*ROOT\s*\(\s*'(\w+)'\s*\))?)?\s*$", O)).Success)
		{
			var t = Find(m.Groups[2].Value);
			var cols = m.Groups[1].Value.Trim() == "*" ? Enumerable.Range(0, t.Names.Count).ToArray() : Columns(t, m.Groups[1].Value);
			var rows = t.Rows.Select(r => cols.Select(i => r[i]).ToArray()).ToList();
			var names = cols.Select(i => t.Names[i]).ToList();
			var types = cols.Select(i => t.Types[i]).ToList();
			if (m.Groups[3].Success)
			{
				var es = rows.Select(r => new XElement(Last(m.Groups[2].Value), r.Select((v, i) => v == null ? null : new XAttribute(names[i], v))));
				// The whole FOR XML result goes out as one row, whereas SQL Server splits it over
				// rows of at most 2033 characters.
				string x = m.Groups[4].Success ? new XElement(m.Groups[4].Value, es).ToString(SaveOptions.DisableFormatting)
					: string.Concat(es.Select(e => e.ToString(SaveOptions.DisableFormatting)));
				(rows, names, types) = ([[x]], ["XML_F52E2B61-18A1-11d1-B105-00805F49916B"], ["ntext"]);
			}
			// COLMETADATA: int as nullable INTN, xml as XML, anything else as nvarchar(max); then a ROW token a row.
			w.Write((byte)0x81); w.Write((short)names.Count);
			for (int i = 0; i < names.Count; i++)
			{
				w.Write(0); w.Write((short)1);
				w.Write(types[i].StartsWith("int") ? [0x26, 4] : types[i] == "xml" ? [0xF1, 0] : new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 });
				w.Write((byte)names[i].Length); w.Write(Encoding.Unicode.GetBytes(names[i]));
			}
			foreach (var r in rows)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < r.Length; i++)
					if (types[i].StartsWith("int")) { if (r[i] == null) w.Write((byte)0); else { w.Write((byte)4); w.Write((int)r[i]); } }
					else if (r[i] == null) w.Write(-1L);
					else { var b = Encoding.Unicode.GetBytes((string)r[i]); w.Write((long)b.Length); if (b.Length > 0) { w.Write(b.Length); w.Write(b); } w.Write(0); }
			}
			return rows.Count;
		}
		throw new Exception("Statement not supported: " + sql);
	}

	static string Last(string name) => name.Trim().Split('.')[^1];

	Table Find(string name) => tables.TryGetValue(Last(name), out var t) ? t : throw new Exception("Invalid object name '" + name + "'.");

	static int[] Columns(Table t, string list) => list.Split(',').Select(c => t.Names.FindIndex(n => n.Equals(c.Trim(), StringComparison.OrdinalIgnoreCase)) is var i and >= 0 ? i : throw new Exception("Invalid column name '" + c.Trim() + "'.")).ToArray();

	// What the xml type stores: the text parsed as a fragment and written back without its XML declaration.
	static string Xml(string text)
	{
		var s = new StringWriter();
		using (var r = XmlReader.Create(new StringReader(text.TrimStart('\uFEFF')), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, IgnoreWhitespace = true }))
		using (var x = XmlWriter.Create(s, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment, OmitXmlDeclaration = true }))
			for (r.Read(); !r.EOF;) if (r.NodeType == XmlNodeType.XmlDeclaration) r.Read(); else x.WriteNode(r, false);
		return s.ToString();
	}

	static void Done(BinaryWriter w, int token, int status, int count) { w.Write((byte)token); w.Write((short)status); w.Write((short)0); w.Write((long)count); }

	static void Error(BinaryWriter w, string msg)
	{
		var b = Encoding.Unicode.GetBytes(msg);
		// All errors here carry number 50000 and severity 16, unlike SQL Server, which gives each
		// error its own number.
		w.Write((byte)0xAA); w.Write((short)(14 + b.Length)); w.Write(50000); w.Write((byte)1); w.Write((byte)16);
		w.Write((short)msg.Length); w.Write(b); w.Write((short)0); w.Write(0);
	}
}
