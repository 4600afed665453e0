/*
 * Opens a game database through DbFile with its XML metadata, then either exports every table of
 * the resulting DataSet to tab-separated UTF-16 text files in a folder, or imports such files back
 * and saves the database. The file paths come from the install folder recorded in the registry
 * unless two extra arguments name them. ExportTable escapes backslash, CR, LF and tab, and ReadCsv
 * undoes the escaping when ImportTable parses each line. Main must fill m_FifaDbFile and m_DataSet
 * before SaveDb, which writes the DataSet back through the same DbFile.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Data;
using FifaLibrary;
using System.IO;
using System.Text.RegularExpressions;

namespace DbMasterCMD13
{
	class Program
	{
		private static DataSet m_DataSet;
		private static UnicodeEncoding m_Encoder;
		private static DbFile m_FifaDbFile;
		private static string m_FifaDbFileName;
		private static string m_FifaXMLFileName;

		static Program()
		{
			m_Encoder = new UnicodeEncoding();
			m_FifaDbFile = null;
		}

		/// <summary>
		/// Reads a string value under HKEY_LOCAL_MACHINE and returns null when the key or value is
		/// missing. One trailing backslash is dropped so callers can append "\\data\\..." without
		/// doubling it.
		/// </summary>
		private static string GetString(string keyName, string valueName)
		{
			string path = null;

			RegistryKey sKey = Registry.LocalMachine.OpenSubKey(keyName);
			if (sKey != null)
			{
				path = (string)sKey.GetValue(valueName);
				if (path != null && path.EndsWith("\\"))
				{
					path = path.Substring(0, path.Length - 1);
				}
				sKey.Close();
			}

			return path;
		}

        /// <summary>
        /// Returns null when the install folder is unknown, and Main passes that value on unless
        /// four arguments override it.
        /// </summary>
        public static string GetDbFilename13()
        {
            string path = GetString("SOFTWARE\\EA SPORTS\\FIFA 13", "Install Dir");

            if (path != null)
            {
                path = path + "\\data\\db\\fifa_ng_db.db";
            }

            return path;
        }

        public static string GetXMLFilename13()
        {
            string path = GetString("SOFTWARE\\EA SPORTS\\FIFA 13", "Install Dir");

            if (path != null)
            {
                path = path + "\\data\\db\\fifa_ng_db-meta.xml";
            }

            return path;
        }

		/// <summary>
		/// Writes the column names as a tab-separated header line, then one CRLF-ended line per
		/// row. Any existing file is overwritten.
		/// </summary>
		private static void ExportTable(DataTable t, string fileName)
		{
			StreamWriter s = new StreamWriter(fileName, false, m_Encoder);
			if (s == null)
			{
				return;
			}

			for (int col = 0; col < t.Columns.Count; col++)
			{
				string field = t.Columns[col].ToString();
				s.Write(field);
				if (col == t.Columns.Count - 1) s.Write("\r\n");
				else s.Write("\t");
			}

			for (int row = 0; row < t.Rows.Count; row++)
			{
				for (int col = 0; col < t.Columns.Count; col++)
				{
					// Values are escaped so that a field holding a tab or line break cannot split
					// a field or row; ReadCsv reverses this. A literal backslash is escaped too,
					// so text such as "\n" typed in the game data comes back as typed.
					string field = t.Rows[row].ItemArray[col].ToString();
					field = field.Replace("\\", "\\\\");
					field = field.Replace("\n", "\\n");
					field = field.Replace("\r", "\\r");
					field = field.Replace("\t", "\\t");
					s.Write(field);
					if (col == t.Columns.Count - 1) s.Write("\r\n");
					else s.Write("\t");
				}
			}

			s.Close();
		}

		/// <summary>
		/// Refuses the file unless its header has exactly as many tab-separated names as the table
		/// has columns, in the same order, and the table is left unchanged in that case. For
		/// example, "a\tb\tc" holds two tabs, so nTokens is 3.
		/// </summary>
		private static bool ImportTable(DataTable t, string fileName)
		{
			StreamReader r = new StreamReader(fileName, m_Encoder);
			string line = r.ReadLine();
			if (line == null) 
			{
				r.Close();
				return false;
			}

			int nTokens = 1;
			for (int i = 0; i < line.Length; i++)		// count the number of field in the header
			{
				if (line.Substring(i, 1) == "\t")
				{
					nTokens++;
				}
			}

			if (nTokens != t.Columns.Count)
			{
				r.Close();
				return false;
			}

			string[] fields = ReadCsv(line, nTokens);
			for (int i = 0; i < fields.Length; i++)
			{
				if (fields[i] != t.Columns[i].ColumnName)
				{
					r.Close();
					return false;
				}
			}

			// The copy is taken before Clear so the catch block can restore the original rows.
			DataTable loaded = t.Copy();
			t.Clear();
			// Bulk load mode suspends constraint checks and index upkeep until EndLoadData, which
			// must run on both the success and failure paths.
			t.BeginLoadData();
			try
			{
				while (r.Peek() != -1)
				{
					line = r.ReadLine();
					string[] parts = ReadCsv(line, nTokens);
					DataRow row = t.NewRow();
					row.ItemArray = parts;
					t.Rows.Add(row);
				}
			}
			catch (ArgumentException)
			{
				// A row with too few fields or a value of the wrong type refuses the whole file,
				// and the table gets its loaded rows back.
				t.Clear();
				t.EndLoadData();
				t.Merge(loaded);
				r.Close();
				return false;
			}

			t.EndLoadData();

			r.Close();
			return true;
		}

        /// <summary>
        /// Arguments are a verb, a folder and then either one argument that is never read, keeping
        /// the registry paths, or a db path and an xml path.
        /// </summary>
        private static void Main(string[] args)
        {
            if (args.Length < 3 || args.Length > 4)
            {
                System.Console.WriteLine("To use only with gameplayzer");
                return;
            }

            string verb = args[0];
            string path = args[1];

            m_FifaDbFileName = GetDbFilename13();
            m_FifaXMLFileName = GetXMLFilename13();

            if (args.Length == 4)
            {
                m_FifaDbFileName = args[2];
                m_FifaXMLFileName = args[3];
            }

            m_FifaDbFile = new DbFile(m_FifaDbFileName, m_FifaXMLFileName);
            m_DataSet = m_FifaDbFile.ConvertToDataSet();
            if (m_DataSet == null)
            {
                System.Console.WriteLine("Unable to open the database: " + m_FifaDbFileName);
                return;
            }

            if (verb == "-e")
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                for (int i = 0; i < m_DataSet.Tables.Count; i++)
                {
                    string filename = path + "\\" + m_DataSet.Tables[i].TableName + ".txt";
                    System.Console.WriteLine("Exporting " + m_DataSet.Tables[i].TableName);

                    ExportTable(m_DataSet.Tables[i], filename);
                }
            }
            else if (verb == "-i")
            {
                if (!Directory.Exists(path))
                {
                    System.Console.WriteLine("Cannot find the directory: " + path);
                    return;
                }
                // Tables without a matching file keep their loaded rows, and so do tables whose
                // import fails, so SaveDb still writes the whole DataSet.
                for (int i = 0; i < m_DataSet.Tables.Count; i++)
                {
                    string filename = path + "\\" + m_DataSet.Tables[i].TableName + ".txt";
                    if (File.Exists(filename))
                    {
                        if (!ImportTable(m_DataSet.Tables[i], filename))
                        {
                            System.Console.WriteLine("Cannot import " + filename);
                        }
                        else
                        {
                            System.Console.WriteLine("Imported " + m_DataSet.Tables[i].TableName);
                        }
                    }
                }

                System.Console.WriteLine("Saving database");
                SaveDb();
            }
            else
            {
                System.Console.WriteLine("Unknown command: " + verb);
            }
        }

		/// <summary>
		/// Splits on the first nTokens-1 tabs, and the rest of the line becomes the last field.
		/// With too few tabs, IndexOf gives -1 and Substring throws ArgumentOutOfRangeException,
		/// which ImportTable catches as an ArgumentException. The regex scans left to right, so the
		/// text a\\n (two backslashes, then n) becomes a backslash followed by n rather than a line
		/// break.
		/// </summary>
		private static string[] ReadCsv(string line, int nTokens)
		{
			String[] fields = new String[nTokens];
			int pos = 0;

			for (int i = 0; i < nTokens - 1; i++)
			{
				int idx = line.IndexOf("\t", pos);
				int subLen = idx - pos;
				string sub = line.Substring(pos, subLen);
				pos = idx + 1;
				sub = Regex.Replace(sub, @"\\[\\nrt]", m => Regex.Unescape(m.Value));
				fields[i] = sub;
			}
			string s = line.Substring(pos);
			s = Regex.Replace(s, @"\\[\\nrt]", m => Regex.Unescape(m.Value));
			fields[nTokens - 1] = s;

			return fields;
		}

		/// <summary>
		/// Copies the current database file to ".bak", replacing any earlier backup, before the
		/// converted data overwrites the original.
		/// </summary>
		private static void SaveDb()
		{
			m_FifaDbFile.ConvertFromDataSet(m_DataSet);
			System.IO.File.Copy(m_FifaDbFileName, m_FifaDbFileName + ".bak", true);
			m_FifaDbFile.SaveDb(m_FifaDbFileName);
		}
	}
}
