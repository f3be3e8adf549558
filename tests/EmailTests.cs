/*
 * Sends type 7 requests: a saved query gives the rows, a W_FORMATOS template gives the subject and
 * HTML, and the detail table row repeats once per query row. The app settings decide whether mail
 * goes over SMTP or through SendGrid. Each delivered mail ends up as a JSON file in the smtp or
 * sendgrid folder under the DATASQL_STUBS directory, which the constructor empties and Received
 * reads back.
 */
using data.sql.v1.DB;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace tests
{
    //Correo con plantilla (type 7) por el receptor SMTP y el stand-in de SendGrid (stubs/env).
    public class EmailTests
    {
        /// <summary>
        /// When the variable is unset, this text is used as the directory, so Directory.GetFiles in
        /// the constructor fails and the message shows in the path.
        /// </summary>
        private static readonly string Stubs = Environment.GetEnvironmentVariable("DATASQL_STUBS") ?? "(corra las pruebas con stubs/env)";

        public EmailTests()
        {
            // {{CLIENTE}} fields are filled from the first row, while {PRODUCTO} and {CANTIDAD}
            // sit in the row of the table with id detalle, which the tableDetail item names.
            Db.Exec("DROP TABLE IF EXISTS T_PEDIDOS; CREATE TABLE T_PEDIDOS (NUMERO VARCHAR(5), CLIENTE VARCHAR(20), PRODUCTO VARCHAR(20), CANTIDAD INT);"
                + " INSERT INTO T_PEDIDOS VALUES ('P1', 'Ana', 'Cafe', 2), ('P1', 'Ana', 'Te', 5);"
                + " DELETE FROM W_FORMATOS WHERE CODIGO = 'T_FORMATO'; INSERT INTO W_FORMATOS VALUES ('T_FORMATO', 'Pedido de {{CLIENTE}}',"
                + " '<html><body><p>Hola {{CLIENTE}}</p><table id=\"detalle\"><tbody><tr><td>{PRODUCTO}</td><td>{CANTIDAD}</td></tr></tbody></table></body></html>')");
            Db.SaveScript("T_MAIL_PEDIDO", "select CLIENTE, PRODUCTO, CANTIDAD from T_PEDIDOS where NUMERO = '{pedido}' order by PRODUCTO");
            // Stores the attachment row that the attachment item refers to by token.
            DataUtilsTests.SaveFile("T_ADJUNTO", "nota.txt", Encoding.UTF8.GetBytes("adjunto"));
            // Old mail files are deleted so that Received finds exactly one.
            foreach (string _file in Directory.GetFiles(Path.Combine(Stubs, "smtp")).Concat(Directory.GetFiles(Path.Combine(Stubs, "sendgrid")))) File.Delete(_file);
        }

        private static void UseSendGrid(bool useSendGrid, string apiKey = "SG.clave-de-prueba")
        {
            // Rewrites the useSengrid and apiSengrid keys in the exe config and refreshes the
            // section, so the new values are read in the same process.
            Configuration _config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            _config.AppSettings.Settings["useSengrid"].Value = useSendGrid.ToString();
            _config.AppSettings.Settings["apiSengrid"].Value = apiKey;
            _config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// The email item holds two addresses separated by a semicolon, which must arrive as two
        /// recipients.
        /// </summary>
        private static DBRequest Email(string pedido = "P1", string formato = "T_FORMATO", string email = "ana@cliente.test;luis@cliente.test")
        {
            return Db.Request(7, "", "", ("script", "T_MAIL_PEDIDO"), ("codigo_formato", formato), ("pedido", pedido), ("email", email),
                ("cc", "jefe@empresa.test"), ("attachment", "T_ADJUNTO"), ("tableDetail", "detalle"));
        }

        //(asunto, html, para, cc, adjuntos) del unico correo recibido
        private static (string subject, string html, string[] to, string[] cc, string[] attachments) Received(bool sendGrid)
        {
            // SMTP files hold flat to and cc lists, while SendGrid files nest recipients in
            // personalizations and the body in content. Attachments are given as filename:decoded
            // text.
            JObject _mail = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(Stubs, sendGrid ? "sendgrid" : "smtp"), "*.json").Single()));
            Func<JToken, string> _attachment = a => a.Value<string>("filename") + ":" + Encoding.UTF8.GetString(Convert.FromBase64String(a.Value<string>("content")));
            if (!sendGrid)
            {
                return (_mail.Value<string>("subject"), _mail.Value<string>("html"), _mail["to"].Values<string>().ToArray(),
                    _mail["cc"].Values<string>().ToArray(), _mail["attachments"].Select(_attachment).ToArray());
            }
            JToken _personalization = _mail["personalizations"].Single();
            return (_mail.Value<string>("subject"), _mail["content"].Single().Value<string>("value"), _personalization["to"].Select(t => t.Value<string>("email")).ToArray(),
                _personalization["cc"].Select(t => t.Value<string>("email")).ToArray(), _mail["attachments"].Select(_attachment).ToArray());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SendsTheFilledTemplateWithADetailRowPerQueryRow(bool sendGrid)
        {
            UseSendGrid(sendGrid);
            Assert.Empty(Db.Run(Email()).Single().Errors);
            (string subject, string html, string[] to, string[] cc, string[] attachments) = Received(sendGrid);
            Assert.Equal("Pedido de Ana", subject);
            Assert.Contains("<p>Hola Ana</p>", html);
            // Each repeated row gets an id numbered from 1, in the order of the query, which sorts
            // by PRODUCTO.
            Assert.Contains("<tr id=\"fila-1\"><td>Cafe</td><td>2</td></tr><tr id=\"fila-2\"><td>Te</td><td>5</td></tr>", html);
            Assert.Equal(new[] { "ana@cliente.test", "luis@cliente.test" }, to);
            Assert.Equal(new[] { "jefe@empresa.test" }, cc);
            Assert.Equal(new[] { "nota.txt:adjunto" }, attachments);
        }

        [Fact]
        public void SendGridRefusalReachesErrors()
        {
            UseSendGrid(true);
            // An empty recipient list and a revoked key are both refused by SendGrid, and each
            // refusal becomes the request's single error.
            Assert.Contains("personalizations", Db.Run(Email(email: "")).Single().Errors.Single());
            UseSendGrid(true, "SG.clave-revocada");
            Assert.Contains("authorization grant is invalid", Db.Run(Email()).Single().Errors.Single());
        }

        [Fact]
        public void QueryWithoutRowsOrUnknownFormatGiveTheirMessages()
        {
            UseSendGrid(false);
            // Neither a query with no rows nor an unknown format sends a mail, which the empty
            // smtp folder confirms.
            Assert.Equal("El query asociado no tiene registros para enviar.", Db.Run(Email(pedido: "P9")).Single().Errors.Single());
            Assert.Equal("No existe el query o formato en la base de datos.", Db.Run(Email(formato: "NO_EXISTE")).Single().Errors.Single());
            Assert.Empty(Directory.GetFiles(Path.Combine(Stubs, "smtp")));
        }

        [Fact]
        public void QueuedEmailIsSentAfterTheBatch()
        {
            UseSendGrid(false);
            DBRequest _email = Email();
            // With transaction true the mail is held until the batch ends and only then sent.
            _email.transaction = true;
            Assert.All(Db.Run(_email), r => Assert.Empty(r.Errors));
            Assert.Equal("Pedido de Ana", Received(false).subject);
        }
    }
}
