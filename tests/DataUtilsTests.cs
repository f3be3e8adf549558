/*
 * Covers the DataUtils functions that read rows of W_ARCHIVO: a file's bytes come from the ARCHIVO
 * column, a local path in PATH_LOCAL or a blob URL in URL_BLOB, and DownloadFile returns them with
 * name, length and token. The other tests write a downloaded file to a temporary folder, delete a
 * row with RemoveFile and read an Excel book with ReadExcelFromFile. SaveFile is also used by
 * EmailTests to store an attachment.
 */
using Azure.Storage.Blobs;
using ClosedXML.Excel;
using data.sql.v1.Core;
using data.sql.v1.DB;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using Xunit;

namespace tests
{
    //Archivos de W_ARCHIVO: descarga de cada origen, temporal, eliminacion y Excel.
    public class DataUtilsTests
    {
        private static readonly byte[] Content = Encoding.UTF8.GetBytes("contenido de prueba");

        /// <summary>
        /// Deletes any earlier row with the same token before inserting, so reruns do not leave
        /// duplicates. Path and blob left null become null parameters, and the content item is
        /// added as a file only when bytes are given.
        /// </summary>
        internal static void SaveFile(string token, string name, byte[] content = null, string path = null, string blob = null)
        {
            DBRequest _row = Db.Request(0, "", "", ("c", token), ("n", name), ("p", path), ("u", blob));
            _row.add_item("a", content, content == null ? "value" : "file");
            Db.Exec("DELETE FROM W_ARCHIVO WHERE C_ARCHIVO = @c;"
                + " INSERT INTO W_ARCHIVO (C_ARCHIVO, NOMBRE_ARCHIVO, ARCHIVO, PATH_LOCAL, URL_BLOB) VALUES (@c, @n, @a, @p, @u)", _row);
        }

        /// <summary>
        /// Checks all four fields of the DBFileResult against what SaveFile stored.
        /// </summary>
        private static void AssertDownloads(string token, string name, byte[] content)
        {
            DBFileResult _file = DataUtils.DownloadFile(token);
            Assert.Equal(content, _file.content);
            Assert.Equal(name, _file.nameFile);
            Assert.Equal(content.Length, _file.length);
            Assert.Equal(token, _file.token);
        }

        [Fact]
        public void DownloadFileReadsTheArchivoColumn()
        {
            SaveFile("T_COLUMNA", "columna.txt", Content);
            AssertDownloads("T_COLUMNA", "columna.txt", Content);
        }

        [Fact]
        public void DownloadFileReadsPathLocal()
        {
            // Only the path is stored, with ARCHIVO left null, so the bytes must come from the
            // file on disk.
            string _path = Path.GetTempFileName();
            File.WriteAllBytes(_path, Content);
            SaveFile("T_LOCAL", "local.txt", path: _path);
            AssertDownloads("T_LOCAL", "local.txt", Content);
        }

        [Fact]
        public void DownloadFileReadsTheBlobAtUrlBlob()
        {
            // The blob service comes from the serverblob app setting. The blob name holds a slash,
            // so the stored URL has a folder after the container name, and CloudBlob splits the
            // path at its first slash into container and blob.
            BlobContainerClient _container = new BlobServiceClient(ConfigurationManager.AppSettings["serverblob"]).GetBlobContainerClient("pruebas");
            _container.CreateIfNotExists();
            BlobClient _blob = _container.GetBlobClient("carpeta/blob.txt");
            // Overwrite is true so a rerun does not fail on the existing blob.
            _blob.Upload(new BinaryData(Content), true);
            SaveFile("T_BLOB", "blob.txt", blob: _blob.Uri.AbsoluteUri);
            AssertDownloads("T_BLOB", "blob.txt", Content);
        }

        [Fact]
        public void DownloadFileOfUnknownTokenGivesItsMessage()
        {
            // Assert.Throws requires exactly Exception, not a derived type.
            Exception _error = Assert.Throws<Exception>(() => DataUtils.DownloadFile("T_NO_EXISTE"));
            Assert.Equal("El archivo solicitado no existe.", _error.Message);
        }

        [Fact]
        public void SaveTemporalWritesTheFileBesideTheProgram()
        {
            SaveFile("T_TEMPORAL", "temporal.txt", Content);
            DBFileResult _file = DataUtils.DownloadFile("T_TEMPORAL");
            // The file is written under the Temporal folder of the program's base directory with
            // its stored name, and GetStream still gives the same bytes afterwards.
            string _path = _file.SaveTemporal();
            Assert.StartsWith(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal"), _path);
            Assert.Equal("temporal.txt", Path.GetFileName(_path));
            Assert.Equal(Content, File.ReadAllBytes(_path));
            Assert.Equal(Content, _file.GetStream().ToArray());
        }

        [Fact]
        public void RemoveFileDeletesTheRow()
        {
            SaveFile("T_BORRAR", "borrar.txt", Content);
            DataUtils.RemoveFile("T_BORRAR");
            Assert.Empty(Db.Read("W_ARCHIVO", "C_ARCHIVO = 'T_BORRAR'"));
        }

        [Fact]
        public void ReadExcelFromFileGivesARowPerDataRowByHeader()
        {
            MemoryStream _xlsx = new MemoryStream();
            using (XLWorkbook _book = new XLWorkbook())
            {
                IXLWorksheet _sheet = _book.AddWorksheet("Hoja1");
                _sheet.Cell(1, 1).Value = "CODIGO";
                // The spaces around this header are trimmed, so the key becomes NOMBRE.
                _sheet.Cell(1, 2).Value = " NOMBRE ";
                _sheet.Cell(2, 1).Value = "A1";
                _sheet.Cell(2, 2).Value = "Uno";
                _sheet.Cell(3, 1).Value = "A2";
                _book.SaveAs(_xlsx);
            }
            // Each data row becomes one dictionary keyed by header; the empty cell in row 3 is
            // read as an empty string.
            SaveFile("T_EXCEL", "datos.xlsx", _xlsx.ToArray());
            List<Dictionary<string, object>> _rows = DataUtils.ReadExcelFromFile("T_EXCEL");
            Assert.Equal(new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "CODIGO", "A1" }, { "NOMBRE", "Uno" } },
                new Dictionary<string, object> { { "CODIGO", "A2" }, { "NOMBRE", "" } }
            }, _rows);

            //Un archivo que no es libro de Excel
            SaveFile("T_NO_EXCEL", "datos.xlsx", Content);
            // Bytes that are not an xlsx book raise exactly Exception.
            Assert.Throws<Exception>(() => DataUtils.ReadExcelFromFile("T_NO_EXCEL"));
        }
    }
}
