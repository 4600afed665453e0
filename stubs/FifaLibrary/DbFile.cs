// Stand-in for FifaLibrary's DbFile, the reader and writer of the game's binary database, which
// cannot be had here. The meta file is the DataSet's XML schema (the tables and their typed
// columns); the database file holds the rows as DataSet XML.
using System.Data;
using System.IO;

namespace FifaLibrary
{
	public class DbFile
	{
		private string m_DbFileName;
		private string m_XmlFileName;
		private DataSet m_DataSet;

		public DbFile(string dbFileName, string xmlFileName)
		{
			m_DbFileName = dbFileName;
			m_XmlFileName = xmlFileName;
		}

		/// <summary>
		/// Loads the tables named by the meta file with the rows of the database file; returns
		/// null when either file cannot be found.
		/// </summary>
		public DataSet ConvertToDataSet()
		{
			if (!File.Exists(m_XmlFileName) || !File.Exists(m_DbFileName))
			{
				return null;
			}

			DataSet dataSet = new DataSet();
			dataSet.ReadXmlSchema(m_XmlFileName);
			dataSet.ReadXml(m_DbFileName, XmlReadMode.IgnoreSchema);
			return dataSet;
		}

		/// <summary>
		/// Takes the tables that SaveDb writes; nothing is written here.
		/// </summary>
		public void ConvertFromDataSet(DataSet dataSet)
		{
			m_DataSet = dataSet;
		}

		public void SaveDb(string fileName)
		{
			m_DataSet.WriteXml(fileName);
		}
	}
}
