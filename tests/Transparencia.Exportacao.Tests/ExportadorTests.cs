using System;
using System.IO;
using System.Linq;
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
            Directory.Delete(Path.GetDirectoryName(caminho), true);
        }

        private static string Linhas(int quantas)
        {
            return string.Concat(Enumerable.Range(1, quantas).Select(i => $"<tr><td>linha {i}</td></tr>"));
        }

        private string ArquivoTemp(string conteudo)
        {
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
            Assert.Equal("<html><style></style><table class=\"t\"><tr><td><a>Sa&#250;de</a> A &amp; B</td></tr></table></html>",
                File.ReadAllText(path));
        }

        [Fact]
        public void SalvarHtmlEmPDF_WritesALandscapePdf()
        {
            var path = exportador.SalvarHtmlEmPDF("<table>" + Linhas(3) + "</table>", "relatorio", caminho);

            Assert.StartsWith("relatorio-", Path.GetFileName(path));
            AssertLandscapePages(path, 1);
        }

        [Fact]
        public void SalvarHtmlEmPDFFile_WritesALandscapePdf()
        {
            var path = exportador.SalvarHtmlEmPDFFile("<table>" + Linhas(3) + "</table>", "relatorio", caminho);

            Assert.StartsWith("relatorio-", Path.GetFileName(path));
            AssertLandscapePages(path, 1);
        }

        [Fact]
        public void ArquivoTemp_GivesTheRowsOfItsTableAndIsDeleted()
        {
            var arquivoTemp = ArquivoTemp("<tr><td>um</td></tr>\n<tr><td>dois</td></tr>");

            var path = exportador.SalvarHtmlEmXLS($"<table arquivotemp=\"{arquivoTemp}\"></table>", "relatorio", caminho);

            Assert.Equal("<html><style></style><tr><td>um</td></tr><tr><td>dois</td></tr></html>", File.ReadAllText(path));
            Assert.False(File.Exists(arquivoTemp));
        }

        [Fact]
        public void StyleCss_InTheParentFolderLandsInTheStyle()
        {
            File.WriteAllText(Path.Combine(caminho, "..", "style.css"), "td { color: red; }");

            var path = exportador.SalvarHtmlEmXLS("<table><tr><td>um</td></tr></table>", "relatorio", caminho);

            Assert.Equal("<html><style>td { color: red; }</style><table><tr><td>um</td></tr></table></html>", File.ReadAllText(path));
        }

        [Fact]
        public void SalvarHtmlEmPDF_PutsEachPieceOfAtMost45RowsOnAPageOfItsOwn()
        {
            var arquivoTemp = ArquivoTemp(Linhas(46).Replace("</tr>", "</tr>\n"));

            var path = exportador.SalvarHtmlEmPDF(
                $"<table arquivotemp=\"{arquivoTemp}\"></table><table>{Linhas(1)}</table>", "relatorio", caminho);

            AssertLandscapePages(path, 3);
            Assert.False(File.Exists(arquivoTemp));
        }

        [Fact]
        public void SalvarHtmlEmPDF_OnAFailureWritesErroLogAndRethrows()
        {
            var missing = Path.Combine(caminho, "missing.tmp");

            Assert.Throws<FileNotFoundException>(() =>
                exportador.SalvarHtmlEmPDF($"<table arquivotemp=\"{missing}\"></table>", "relatorio", caminho));

            Assert.Contains("FileNotFoundException", File.ReadAllText(Path.Combine(caminho, "erro.log")));
        }
    }
}
