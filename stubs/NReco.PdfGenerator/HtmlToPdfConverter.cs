// Stand-in for NReco.PdfGenerator, which no registry serves here: only the members that
// Transparencia.Exportacao calls. It does the real work by running Debian's wkhtmltopdf.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NReco.PdfGenerator
{
    public enum PageOrientation
    {
        Default,
        Landscape
    }

    public enum PageSize
    {
        Default,
        A4
    }

    /// <summary>
    /// PageMargins here has only Bottom, while the library's class also has Top, Left and Right.
    /// </summary>
    public class PageMargins
    {
        public float? Bottom { get; set; }
    }

    public class HtmlToPdfConverter
    {
        public PageOrientation Orientation { get; set; }

        public PageSize Size { get; set; }

        public string TempFilesPath { get; set; }

        public string PdfToolPath { get; set; }

        public PageMargins Margins { get; set; }

        public byte[] GeneratePdf(string htmlContent)
        {
            var outputPdfFilePath = NewTempFile(".pdf");
            try
            {
                GeneratePdf(htmlContent, null, outputPdfFilePath);
                return File.ReadAllBytes(outputPdfFilePath);
            }
            finally
            {
                File.Delete(outputPdfFilePath);
            }
        }

        public void GeneratePdf(string htmlContent, string coverHtml, string outputPdfFilePath)
        {
            if (coverHtml != null)
            {
                // The library renders a cover page from coverHtml, whereas this stub throws
                // NotSupportedException for any cover that is not null.
                throw new NotSupportedException("This stand-in takes no cover page.");
            }

            var inputHtmlFilePath = NewTempFile(".html");
            try
            {
                File.WriteAllText(inputHtmlFilePath, htmlContent, new UTF8Encoding(false));

                var arguments = new StringBuilder("-q --encoding utf-8");
                if (Orientation != PageOrientation.Default)
                {
                    arguments.Append(" -O ").Append(Orientation);
                }
                if (Size != PageSize.Default)
                {
                    arguments.Append(" -s ").Append(Size);
                }
                if (Margins?.Bottom != null)
                {
                    arguments.Append(" -B ").Append(Margins.Bottom.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                arguments.Append(" \"").Append(inputHtmlFilePath).Append("\" \"").Append(outputPdfFilePath).Append('"');

                var toolInPdfToolPath = Path.Combine(PdfToolPath ?? string.Empty, "wkhtmltopdf");
                var startInfo = new ProcessStartInfo
                {
                    FileName = !string.IsNullOrEmpty(PdfToolPath) && File.Exists(toolInPdfToolPath) ? toolInPdfToolPath : "wkhtmltopdf",
                    Arguments = arguments.ToString(),
                    UseShellExecute = false,
                    RedirectStandardError = true
                };

                using (var process = Process.Start(startInfo))
                {
                    var errorText = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new Exception($"wkhtmltopdf exited with code {process.ExitCode}: {errorText}");
                    }
                }
            }
            finally
            {
                File.Delete(inputHtmlFilePath);
            }
        }

        private string NewTempFile(string extension)
        {
            return Path.Combine(TempFilesPath ?? Path.GetTempPath(), "pdfgen-" + Guid.NewGuid().ToString("N") + extension);
        }
    }
}
