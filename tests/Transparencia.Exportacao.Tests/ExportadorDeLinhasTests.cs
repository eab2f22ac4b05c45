/*
 * Tests the row exporters for CSV, PDF and XLSX. Each takes a title, rows with '#' between rows
 * and ';' between columns, and a path prefix, and returns the path of the written file. Each test
 * instance creates its own guid folder under the temp path and deletes it recursively in Dispose,
 * so parallel tests never share output. The results are read back with iTextSharp and NPOI.
 */
using System;
using System.IO;
using System.Text;
using iTextSharp.text.pdf;
using NPOI.XSSF.UserModel;
using Xunit;

namespace Transparencia.Exportacao.Tests
{
    public class ExportadorDeLinhasTests : IDisposable
    {
        /// <summary>
        /// These are three rows of two columns: a header, then 2024;10,5 and 2025;20. The decimal
        /// comma stays as text and is never parsed as a number.
        /// </summary>
        private const string Dados = "Ano;Valor#2024;10,5#2025;20";

        private readonly string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public ExportadorDeLinhasTests()
        {
            Directory.CreateDirectory(pasta);
        }

        public void Dispose()
        {
            Directory.Delete(pasta, true);
        }

        private string NovoPrefixo()
        {
            // The prefix ends in a separator, so the exporter's file name lands inside the test
            // folder.
            return pasta + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void ExportadorCSV_WritesTheTitleThenOneLineARow()
        {
            var path = new ExportadorCSV().Exportar("Despesas", Dados, NovoPrefixo());

            Assert.EndsWith(".csv", path);
            Assert.Equal(new[] { "Despesas", "Ano;Valor", "2024;10,5", "2025;20" }, File.ReadAllLines(path));
        }

        [Fact]
        public void ExportadorPDF_WritesTheTitleAndATableOfTheRowsOnALandscapePage()
        {
            var path = new ExportadorPDF().Exportar("Despesas", Dados, NovoPrefixo(), new[] { 1, 3 });

            var reader = new PdfReader(path);
            Assert.Equal(1, reader.NumberOfPages);
            Assert.True(reader.GetPageSizeWithRotation(1).Width > reader.GetPageSizeWithRotation(1).Height);
            var content = Encoding.ASCII.GetString(reader.GetPageContent(1));
            foreach (var text in new[] { "Despesas", "Ano", "Valor", "2024", "10,5", "2025", "20" })
            {
                // Matching "(text)" needs each value drawn as one PDF literal string in the page
                // content. Hex-encoded glyphs or words split across operators would fail.
                Assert.Contains("(" + text + ")", content);
            }
        }

        [Fact]
        public void ExportadorXLSX_WritesTheTitleInA1AndTheRowsFromRow2()
        {
            var path = new ExportadorXLSX().Exportar("Despesas", Dados, NovoPrefixo());

            using (var stream = File.OpenRead(path))
            {
                var sheet = new XSSFWorkbook(stream).GetSheet("Despesas");
                Assert.Equal("Despesas", sheet.GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("Valor", sheet.GetRow(1).GetCell(1).StringCellValue);
                Assert.Equal("10,5", sheet.GetRow(2).GetCell(1).StringCellValue);
                Assert.Equal("2025", sheet.GetRow(3).GetCell(0).StringCellValue);
                // LastRowNum is zero-based, so 3 means rows 0 to 3: the title row and the three
                // data rows.
                Assert.Equal(3, sheet.LastRowNum);
            }
        }

        [Fact]
        public void ExportadorXLSX_TakesATitleThatIsNoSheetName()
        {
            // ':' and '/' are characters Excel forbids in sheet names, so this test reads the
            // first sheet by index and checks only that the full title still lands in A1.
            const string title = "Despesas da Secretaria de Saude: 2024/2025";

            var path = new ExportadorXLSX().Exportar(title, Dados, NovoPrefixo());

            using (var stream = File.OpenRead(path))
            {
                Assert.Equal(title, new XSSFWorkbook(stream).GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue);
            }
        }
    }
}
