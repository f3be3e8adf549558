/*
 * Loads a stored file by its token from a SQL table, and can also delete that record or read the
 * file as a spreadsheet. DownloadFile finds the row whose C_ARCHIVO equals the token. It then
 * takes the bytes from a local path, then from the ARCHIVO column, then from blob storage, and
 * each later non-empty source replaces the earlier one. It wraps the result in a DBFileResult.
 * ReadExcelFromFile calls DownloadFile with the default connection and table, then turns the first
 * worksheet into one dictionary per data row.
 */
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using ClosedXML.Excel;
using System.Xml.Serialization;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Configuration;

namespace data.sql.v1.Core
{
    /// <summary>
    /// Holds the downloaded bytes and their metadata; content must be set before SaveTemporal or
    /// GetStream is called.
    /// </summary>
    public class DBFileResult
    {
        public string token = "";
        public string nameFile = "";
        public double length = 0;
        public string blobUrl = "";
        public byte[] content = null;
        public string SaveTemporal()
        {
            // Each call makes a new GUID-named folder, so two saves with the same nameFile never
            // overwrite each other; the folder is left on disk.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            string file = Path.Combine(path, nameFile);
            File.WriteAllBytes(file, content);
            return file;
        }

        public MemoryStream GetStream()
        {
            return new MemoryStream(content);
        }
    }

    public static class DataUtils
    {
        /// <summary>
        /// The token has its single quotes doubled before it goes into the condition, so "a'b"
        /// becomes C_ARCHIVO='a''b'; a null token is treated as an empty string.
        /// </summary>
        public static void RemoveFile(string token, string dbConnection = "SRVSQL_FILE", string dbTable = "dbo.W_ARCHIVO")
        {
            DataConfig.Server db_Server = new DataConfig.Server("")
            {
                name_connectionStrings = dbConnection
            };
            DataSQL dbPrincipal = new DataSQL(db_Server);
            DBResponse dbPrResponse = dbPrincipal.DeleteData(new DBRequest {
                table = dbTable,
                condition = string.Format("C_ARCHIVO='{0}'", (token ?? "").Replace("'", "''"))
            }, false);

            // Failures come back in Errors rather than as exceptions, so this check is what turns
            // any reported error into a thrown exception.
            if (dbPrResponse.Errors.Count != 0)
            {
                throw new Exception("No se pudo remove el archivo solicitado.");
            }
        }
        public static DBFileResult DownloadFile(string token, string dbConnection = "SRVSQL_FILE", string dbTable = "dbo.W_ARCHIVO")
        {
            DBFileResult fileInfo = new DBFileResult();

            DataConfig.Server db_Server = new DataConfig.Server("")
            {
                name_connectionStrings = dbConnection
            };

            DataSQL dbPrincipal = new DataSQL(db_Server);
            DBResponse dbPrResponse = dbPrincipal.RunQuery(string.Format("SELECT*FROM {0} WHERE C_ARCHIVO='{1}'", dbTable, (token ?? "").Replace("'", "''")), null, CommandType.Text);
            byte[] content = null;
            // A missing row throws; when several rows match, only the first is used.
            if (dbPrResponse.result.rows.Count == 0)
            {
                throw new Exception("El archivo solicitado no existe.");
            }
        
            // Sources are checked in a fixed order, so a row with both PATH_LOCAL and URL_BLOB
            // ends up with the blob bytes.
            if (!string.IsNullOrEmpty(dbPrResponse.result.rows[0]["PATH_LOCAL"].ToString()))
            {

                string path = dbPrResponse.result.rows[0]["PATH_LOCAL"].ToString();
                content = File.ReadAllBytes(path);
            }

            if (!string.IsNullOrEmpty(dbPrResponse.result.rows[0]["ARCHIVO"].ToString()))
                content = (byte[])dbPrResponse.result.rows[0]["ARCHIVO"];

            if (!string.IsNullOrEmpty(dbPrResponse.result.rows[0]["URL_BLOB"].ToString()))
            {
                try
                {
                    // The storage account comes from the serverblob app setting, and the blob URL
                    // is also kept on the result.
                    var connString = ConfigurationManager.AppSettings["serverblob"];
                    // Retrieve storage account from connection string.
                    var storageAccount = CloudStorageAccount.Parse(connString);
                    MemoryStream ms = new MemoryStream();
                    fileInfo.blobUrl = dbPrResponse.result.rows[0]["URL_BLOB"].ToString();
                    var blobClient = storageAccount.CreateCloudBlobClient();
                    var blob = new CloudBlob(fileInfo.blobUrl, blobClient);
                    var requestOptions = new BlobRequestOptions { Timeout = TimeSpan.FromMinutes(5) };
                    blob.DownloadToStream(ms, requestOptions);
                    content = ms.ToArray();
                }
                catch (Exception ex)
                {                
                    // Only the message is carried over, so callers get a plain Exception without
                    // the original type or stack trace.
                    throw new Exception(ex.Message);        
                }
            }
            fileInfo.content = content;
            fileInfo.nameFile = dbPrResponse.result.rows[0]["NOMBRE_ARCHIVO"].ToString();
            // When no source column has a value, content is still null here and reading Length
            // throws.
            fileInfo.length = content.Length;
            fileInfo.token = token;

            return fileInfo;
        }

        public static List<Dictionary<string,object>>ReadExcelFromFile(string token)
        {
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            try
            {                
                byte[] bytes = DownloadFile(token).content;

                MemoryStream ms = new MemoryStream(bytes);
                XLWorkbook workBook = new XLWorkbook(ms);
                // Only the first worksheet is read; ClosedXML numbers worksheets from 1.
                IXLWorksheet workSheet = workBook.Worksheet(1);

                List<string> headers = new List<string>();
                //Loop through the Worksheet rows.
                int cellIndex = 0;
                bool firstRow = true;
                foreach (IXLRow row in workSheet.Rows())
                {
                    // The first row seen supplies the keys for all later rows.
                    if (firstRow)
                    {
                        //Header
                        foreach (IXLCell cell in row.Cells())
                        {
                            headers.Add(cell.Value.ToString());
                        }
                        firstRow = false;
                    }
                    else
                    {
                        Dictionary<string, object> rowItem = new Dictionary<string, object>();
                        cellIndex = 0;
                        // Cells are read by position, so header n maps to column n. For example,
                        // headers " Id" and "Code" with row values 7 and x give
                        // {"Id":"7","Code":"x"}. Every value is stored as a string, and two
                        // headers that are the same after trimming make Add throw.
                        foreach(string name in headers)
                        {
                            cellIndex++;
                            rowItem.Add(name.Trim(), row.Cell(cellIndex).Value.ToString());
                        }
                        data.Add(rowItem);

                    }
                }
            }
            catch (Exception ex)
            {
                // As in DownloadFile, only the message is rethrown, so the caller loses the
                // original exception type.
                throw new Exception(ex.Message);
            }
            return data;
        }
    }
}
