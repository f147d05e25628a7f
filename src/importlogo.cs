/*
 * Reads a logo image file and stores it in the branding rows of an OUConfig table in a SQL Server
 * configuration database, for the organizational unit of a named user. Main checks the arguments
 * and hands the user name and file path to UpdateLogoBlob.SetLogo, whose result becomes the
 * process exit code. SetLogo reads the file and serializes its name. It then looks up the user's
 * OUID, inserts three branding rows when the reseller row is missing, and writes the bytes into
 * all three. One SqlCommand is reused throughout, so its parameters accumulate across these
 * statements.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.IO;
using System.Collections;
using System.Runtime.Serialization.Formatters.Soap;

namespace importlogo
{
	internal class ImportLogo
	{
		[STAThread]
		static int Main(string [] args)
		{	
			// Arguments must be exactly the four tokens -u name -f path, in that order; anything
			// else prints the usage line and exits with 1.
			if(args.Length != 4 || args[0] != "-u" || args[2] != "-f")
			{
				Console.WriteLine("Usage : importlogo.exe -u <admin user name> -f <full path of logo file>");
				return 1;
			}
			UpdateLogoBlob obj = new UpdateLogoBlob();
			return obj.SetLogo(args[1],args[3]);
		}

		
	}
	internal class UpdateLogoBlob 
	{
		private const string c_dbname = "Minonex_WVH_Configuration";
		private const string c_resellerlogo = "ResellerLogo";
		private const string c_orglogo = "OrganizationLogo";
		private const string c_userlogo = "UserLogo";
		private string _dbserver;
		/// <summary>
		/// Set to 1 by any failed insert or update and never reset, so a final value of 0 means
		/// every one of those statements ran without an exception.
		/// </summary>
		private int _errorCode;

		public int SetLogo(string name, string filename)
		{
			LogMessage("Reading logo file [{0}]", filename);
			byte[] blobData;

			try
			{
			    blobData = ReadLogoFile(filename);
			}

			catch(Exception ex)
			{
			    LogMessage("Error reading logo file. Error : {0}", ex.Message);
			    return 1;
			}

			// The Data column gets the SOAP XML of a one-entry array whose key is "value" and
			// whose value is only the file name, such as logo.png for a path ending in logo.png.
			// The bytes go separately into Blob.
			Hashtable htLogoInfo = new Hashtable();
			htLogoInfo["value"] = Path.GetFileName(filename);
			DictionaryEntry[] dictLogoInfo = (DictionaryEntry[])(new ArrayList(htLogoInfo)).ToArray(typeof(DictionaryEntry));
			string dataValue = Serialize(dictLogoInfo);
		    Console.WriteLine(dataValue);

			SqlConnection con = new SqlConnection(ConnectionString);
			con.Open();
			
			SqlCommand cmd = new SqlCommand();
			cmd.Connection = con;

			
			LogMessage("Retrieving OUID for user [{0}]", name);
			cmd.CommandText = PrepareOUIDSelectQuery(name);
			cmd.Parameters.Add(new SqlParameter("@userName", name));
			
			int ouid;
			try
			{
				// A null scalar means no user row matched the name, which ends the run with 1.
				if(cmd.ExecuteScalar() != null)
				{
					ouid = (int) cmd.ExecuteScalar();
					LogMessage("OUID : {0}", ouid.ToString());
				}
				else
				{
					LogMessage("Error retrieving OUID for the specified user. Check the username");
					con.Close();
					return 1;
				}
			}
			catch(Exception ex)
			{
			    LogMessage("An exception occurred while retrieving ouid for the user. Error : {0}", ex.Message);
			    con.Close();
			    return 1;
			}

			LogMessage("Updating logo in OUConfig table");

			// Only the ResellerLogo row is checked: if it is missing, all three rows are inserted.
			// A check that throws also counts as missing.
			if(CheckLogoDBRecord(cmd, ouid) == false)
			{
				cmd.Parameters.Add(new SqlParameter("@data", dataValue));

				string resellerlogoInsertQuery = PrepareLogoInsertQuery(c_resellerlogo, ouid);
				LogMessage(resellerlogoInsertQuery);
				cmd.CommandText = resellerlogoInsertQuery;
				ExecQuery(cmd);

				string orglogoInsertQuery = PrepareLogoInsertQuery(c_orglogo, ouid);
				LogMessage(orglogoInsertQuery);
				cmd.CommandText = orglogoInsertQuery;
				ExecQuery(cmd);

				string userlogoInsertQuery = PrepareLogoInsertQuery(c_userlogo, ouid);
				LogMessage(userlogoInsertQuery);
				cmd.CommandText = userlogoInsertQuery;
				ExecQuery(cmd);
			}
			
			// Added after the inserts, so only the updates carry the blob; its declared size is
			// the file's length.
			SqlParameter param = new SqlParameter("@blob", SqlDbType.Binary, blobData.GetLength(0));
			param.Value = blobData;
			cmd.Parameters.Add(param);

			string resellerlogoUpdateQuery = PrepareLogoUpdateQuery(c_resellerlogo, ouid);
			LogMessage(resellerlogoUpdateQuery);
			cmd.CommandText = resellerlogoUpdateQuery;
			ExecQuery(cmd);

			string orglogoUpdateQuery = PrepareLogoUpdateQuery(c_orglogo, ouid);
			LogMessage(orglogoUpdateQuery);
			cmd.CommandText = orglogoUpdateQuery;
			ExecQuery(cmd);

			string userlogoUpdateQuery = PrepareLogoUpdateQuery(c_userlogo, ouid);
			LogMessage(userlogoUpdateQuery);
			cmd.CommandText = userlogoUpdateQuery;
			ExecQuery(cmd);

			con.Close();
			return _errorCode;
		}

		private string PrepareOUIDSelectQuery(string name)
		{
			return "SELECT OUID FROM [User] WHERE UserName=@userName";
		}

		private string PrepareLogoUpdateQuery(string logotype, int ouid)
		{
			return String.Format("UPDATE OUConfig SET Blob=@blob WHERE name='{0}' and Category='Branding' and OUID='{1}'", logotype, ouid.ToString());
		}

		private string PrepareLogoInsertQuery(string logotype, int ouid)
		{
			return String.Format("INSERT INTO OUConfig (Name,Category,OUID,Data) VALUES ('{0}','Branding','{1}',@data)", logotype, ouid.ToString());
		}

		private byte[] ReadLogoFile(string filePath)
		{
			// The array is sized to the file's length when it is opened; an empty file gives an
			// empty blob.
			FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
			byte[] array = new byte[fs.Length];
			
			fs.Read(array, 0 , (int) fs.Length);
			fs.Close();
			return array;
		}

		/// <summary>
		/// A failing statement is logged and sets the error code. SetLogo still runs the rest and
		/// then returns 1, so the exit code shows failed inserts or updates.
		/// </summary>
		private void ExecQuery(SqlCommand cmd)
		{
			try
			{
				cmd.ExecuteNonQuery();
			}
			catch(Exception ex)
			{
				LogMessage("Failed while inserting blob. Error returned: {0}", ex.Message);					
				_errorCode = 1;
			}
		}

		private bool CheckLogoDBRecord(SqlCommand cmd, int ouid)
		{
			cmd.CommandText = String.Format("SELECT OUConfigID FROM OUConfig WHERE name='{0}' and Category='Branding' and OUID='{1}'", c_resellerlogo, ouid.ToString());
			try
			{
				if(cmd.ExecuteScalar() != null)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			catch(Exception ex)
			{
			    LogMessage("An exception occurred while checking logo files in DB. Error : {0}", ex.Message);
			    return false;
			}
		}
		
		/// <summary>
		/// Formats only when arguments are given, so query text logged on its own is printed as is,
		/// with braces not read as format items.
		/// </summary>
		private void LogMessage(string msg, params string[] args)
		{
			string strLog = "";
			if(args.Length > 0)
			    strLog = string.Format(msg, args);
			else
			    strLog = msg;

			Console.WriteLine(strLog);
		}

		private string Serialize(Object o)
		{
			SoapFormatter  formatter = new SoapFormatter ();
			MemoryStream myStream = new MemoryStream();

			if (o == null)
				formatter.Serialize(myStream, new Object());
			else
				formatter.Serialize(myStream, o);

			// GetBuffer returns the whole backing array up to Capacity, which can exceed the bytes
			// written; the unused tail is zeros, which the TrimEnd below removes.
			byte[] bytBuffer = myStream.GetBuffer();
			string xmlData = Encoding.UTF8.GetString(bytBuffer, 0, myStream.Capacity);
			return xmlData.TrimEnd(new char[] {'\0'});
		}

		protected string ConnectionString
		{
			get
			{
				// Uses Windows integrated authentication with a 90 second connect timeout.
				return string.Format("Connect Timeout=90;Data Source={0};Initial Catalog={1};Trusted_Connection=Yes", DBServer, c_dbname);
			}
		}

		protected string DBServer
		{
			get
			{
				// Falls back to the local machine name from COMPUTERNAME and caches it; a value
				// set earlier is used instead.
				if (this._dbserver == null)
					this._dbserver = Environment.ExpandEnvironmentVariables ("%COMPUTERNAME%");

				return this._dbserver;
			}
			set
			{
				this._dbserver = value;
			}
		}	

	}
}
