/*
 * Tests the HTML exports of Exportador through IExportador. Each method takes table HTML, a
 * file-name prefix and an output folder, and returns the path of the file it wrote. The tests read
 * the results back: XLS as cleaned HTML wrapped with the parent folder's style.css, CSV, ODT and
 * ODS as the same semicolon-split lines, and PDFs through iTextSharp by page count and landscape
 * shape. A table with an arquivotemp attribute takes its rows from that file, which is then
 * deleted. On a failure the CSV and PDF exports log to erro.log and rethrow, while ODS writes an
 * .Errlog file and returns "error".
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using iTextSharp.text.pdf;
using Xunit;

namespace Transparencia.Exportacao.Tests
{
    public class ExportadorTests : IDisposable
    {
        private readonly IExportador exportador = new Exportador();

        // Each test writes into <temp>/<guid>/saida, so the style.css of <temp>/<guid> is its own.
        private readonly string caminho = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "saida");

        public ExportadorTests()
        {
            Directory.CreateDirectory(caminho);
        }

        public void Dispose()
        {
            // Deleting the guid folder, the parent of caminho, also removes the temp row files and
            // the style.css written beside saida.
            Directory.Delete(Path.GetDirectoryName(caminho), true);
        }

        /// <summary>
        /// Linhas(2) gives "&lt;tr&gt;&lt;td&gt;linha
        /// 1&lt;/td&gt;&lt;/tr&gt;&lt;tr&gt;&lt;td&gt;linha 2&lt;/td&gt;&lt;/tr&gt;", and Linhas(0)
        /// gives an empty string.
        /// </summary>
        private static string Linhas(int quantas)
        {
            return string.Concat(Enumerable.Range(1, quantas).Select(i => $"<tr><td>linha {i}</td></tr>"));
        }

        private string ArquivoTemp(string conteudo)
        {
            // The file goes beside saida rather than in it, so it never counts among the output
            // files, such as the .Errlog that one test counts.
            var path = Path.Combine(caminho, "..", Guid.NewGuid().ToString("N") + ".tmp");
            File.WriteAllText(path, conteudo);
            return path;
        }

        private static void AssertLandscapePages(string path, int pages)
        {
            var reader = new PdfReader(path);
            Assert.Equal(pages, reader.NumberOfPages);
            for (var page = 1; page <= pages; page++)
            {
                // Landscape is checked as width greater than height after the page rotation is
                // applied.
                Assert.True(reader.GetPageSizeWithRotation(page).Width > reader.GetPageSizeWithRotation(page).Height);
            }
        }

        [Fact]
        public void SalvarHtmlEmXLS_WritesTheCleanedTablesAsHtml()
        {
            var path = exportador.SalvarHtmlEmXLS(
                "<table class=\"t\"><tr><td><img src=\"x.png\"/><a href=\"http://x\">Saúde</a> A & B</td></tr></table>",
                "relatorio", caminho);

            Assert.Equal(caminho, Path.GetDirectoryName(path));
            Assert.StartsWith("relatorio-", Path.GetFileName(path));
            Assert.EndsWith(".xls", path);
            // The expected text shows the img removed, the href stripped from the a, ú turned into
            // &#250;, & escaped, and the table's class kept. The style element is empty because
            // this test's guid folder holds no style.css.
            Assert.Equal("<html><style></style><table class=\"t\"><tr><td><a>Sa&#250;de</a> A &amp; B</td></tr></table></html>",
                File.ReadAllText(path));
        }

        /// <summary>
        /// One table has no tbody and one has a tbody. The same input gives two pages from
        /// SalvarHtmlEmPDF and one from SalvarHtmlEmPDFFile.
        /// </summary>
        private static readonly string TabelasComESemSecao = "<table>" + Linhas(1) + "</table><table><tbody>" + Linhas(2) + "</tbody></table>";

        [Fact]
        public void SalvarHtmlEmPDF_WritesALandscapePdf()
        {
            var path = exportador.SalvarHtmlEmPDF(TabelasComESemSecao, "relatorio", caminho);

            Assert.StartsWith("relatorio-", Path.GetFileName(path));
            AssertLandscapePages(path, 2);
        }

        [Fact]
        public void SalvarHtmlEmPDFFile_WritesALandscapePdf()
        {
            var path = exportador.SalvarHtmlEmPDFFile(TabelasComESemSecao, "relatorio", caminho);

            Assert.StartsWith("relatorio-", Path.GetFileName(path));
            AssertLandscapePages(path, 1);
        }

        /// <summary>
        /// Both th and td become cells, and " 2024 " is trimmed to "2024". Rows from the thead, the
        /// tbody and a bare table all come out as lines, in order.
        /// </summary>
        private const string Tabelas = "<table><thead class=\"h\"><tr><th>Ano</th><th>Valor</th></tr></thead><tbody><tr><td> 2024 </td><td>10,5</td></tr></tbody></table>"
            + "<table><tr><td>2025</td><td>20</td></tr></table>";

        private static readonly string[] LinhasDasTabelas = { "Ano;Valor", "2024;10,5", "2025;20" };

        [Fact]
        public void SalvarHtmlEmCSV_WritesOneLineARowWithTheCellsSplitBySemicolons()
        {
            var path = exportador.SalvarHtmlEmCSV(Tabelas, "relatorio", caminho);

            Assert.StartsWith("relatorio-", Path.GetFileName(path));
            Assert.EndsWith(".csv", path);
            Assert.Equal(LinhasDasTabelas, File.ReadAllLines(path));
        }

        [Fact]
        public void SalvarHtmlEmODT_WritesTheSameTextAsOdt()
        {
            var path = exportador.SalvarHtmlEmODT(Tabelas, "relatorio", caminho);

            Assert.EndsWith(".odt", path);
            // The ODT output is read as plain text lines, and it must equal the CSV output
            // exactly.
            Assert.Equal(LinhasDasTabelas, File.ReadAllLines(path));
        }

        [Fact]
        public void SalvarHtmlEmODS_WritesTheSameTextAsOds()
        {
            var path = exportador.SalvarHtmlEmODS(Tabelas, "relatorio", caminho);

            Assert.EndsWith(".ods", path);
            Assert.Equal(LinhasDasTabelas, File.ReadAllLines(path));
        }

        [Fact]
        public void SalvarHtmlEmCSV_CleansEachCell()
        {
            var path = exportador.SalvarHtmlEmCSV(
                "<table class=\"t\"><tr><td style=\"x\">\u201COl\u00E1\u201D&nbsp;\u2013 \u2022 \u2018x\u2019 \u0192 a\tb</td>"
                + "<td><a href=\"http://x\">link</a><img src=\"i.png\"></td><td>&lt;5 &amp; &#233;</td></tr></table>",
                "relatorio", caminho);

            // Traced: the curly double quotes become ', the &nbsp; disappears and the en dash
            // becomes -, giving 'Olá'-. The bullet becomes -, ‘x’ becomes 'x', ƒ becomes f, and
            // the tab is dropped, giving ab. The link keeps only its text, the img is dropped, and
            // &lt;, &amp; and &#233; are decoded.
            Assert.Equal(new[] { "'Ol\u00E1'- - 'x' f ab;link;<5 & \u00E9" }, File.ReadAllLines(path));
        }

        [Fact]
        public void SalvarHtmlEmCSV_OnContentNotWellFormedWritesErroLogAndRethrows()
        {
            // The unclosed <b> makes the rows from the file ill-formed XML, so parsing them throws
            // XmlException.
            var arquivoTemp = ArquivoTemp("<tr><td>a<b></td></tr>");

            Assert.Throws<XmlException>(() =>
                exportador.SalvarHtmlEmCSV($"<table arquivotemp=\"{arquivoTemp}\"></table>", "relatorio", caminho));

            // erro.log is written in the output folder itself and holds at least the exception's
            // type name.
            Assert.Contains("XmlException", File.ReadAllText(Path.Combine(caminho, "erro.log")));
        }

        [Fact]
        public void SalvarHtmlEmODS_OnContentNotWellFormedWritesAnErrlogAndReturnsError()
        {
            var result = exportador.SalvarHtmlEmODS(
                $"<table arquivotemp=\"{ArquivoTemp("<tr><td>a<b></td></tr>")}\"></table>", "relatorio", caminho);

            Assert.Equal("error", result);
            // ODS handles the same ill-formed input differently from CSV: it throws nothing, and
            // exactly one file matching the prefix and .Errlog is left in the output folder.
            Assert.Single(Directory.GetFiles(caminho, "relatorio*.Errlog"));
        }

        [Fact]
        public void ArquivoTemp_GivesTheRowsOfItsTableAndIsDeleted()
        {
            var arquivoTemp = ArquivoTemp("<tr><td>um</td></tr>\n<tr><td>dois</td></tr>");

            var path = exportador.SalvarHtmlEmXLS($"<table arquivotemp=\"{arquivoTemp}\"></table>", "relatorio", caminho);

            // The rows from the file take the place of the whole table element, so no table tag
            // remains, and the newline between the rows is not kept.
            Assert.Equal("<html><style></style><tr><td>um</td></tr><tr><td>dois</td></tr></html>", File.ReadAllText(path));
            Assert.False(File.Exists(arquivoTemp));
        }

        [Fact]
        public void StyleCss_InTheParentFolderLandsInTheStyle()
        {
            // The text of style.css in the parent of the output folder is copied as it is into the
            // style element.
            File.WriteAllText(Path.Combine(caminho, "..", "style.css"), "td { color: red; }");

            var path = exportador.SalvarHtmlEmXLS("<table><tr><td>um</td></tr></table>", "relatorio", caminho);

            Assert.Equal("<html><style>td { color: red; }</style><table><tr><td>um</td></tr></table></html>", File.ReadAllText(path));
        }

        [Fact]
        public void SalvarHtmlEmPDF_PutsEachPieceOfAtMost45RowsOnAPageOfItsOwn()
        {
            // There are 46 rows, one per line of the file. They split into pieces of 45 and 1, and
            // the one-row table adds a third page. The 8px font keeps 45 rows on one page.
            var arquivoTemp = ArquivoTemp(Linhas(46).Replace("</tr>", "</tr>\n"));
            File.WriteAllText(Path.Combine(caminho, "..", "style.css"), "td { font-size: 8px; }");

            var path = exportador.SalvarHtmlEmPDF(
                $"<table arquivotemp=\"{arquivoTemp}\"></table><table>{Linhas(1)}</table>", "relatorio", caminho);

            AssertLandscapePages(path, 3);
            Assert.False(File.Exists(arquivoTemp));
        }

        [Fact]
        public void SalvarHtmlEmPDF_KeepsEveryPageOfAPieceTallerThanAPage()
        {
            var path = exportador.SalvarHtmlEmPDF(
                "<table>" + Linhas(2).Replace("<td>", "<td style=\"height: 1000px\">") + "</table>", "relatorio", caminho);

            Assert.True(new PdfReader(path).NumberOfPages > 1);
        }

        [Fact]
        public void SalvarHtmlEmPDF_OnAFailureWritesErroLogAndRethrows()
        {
            // The missing file makes the export throw FileNotFoundException, which is logged to
            // erro.log and rethrown unchanged.
            var missing = Path.Combine(caminho, "missing.tmp");

            Assert.Throws<FileNotFoundException>(() =>
                exportador.SalvarHtmlEmPDF($"<table arquivotemp=\"{missing}\"></table>", "relatorio", caminho));

            Assert.Contains("FileNotFoundException", File.ReadAllText(Path.Combine(caminho, "erro.log")));
        }
    }
}
