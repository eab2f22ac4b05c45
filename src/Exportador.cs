/*
 * Turns HTML whose top-level elements are tables into export files under the directory caminho and
 * returns the new file's path. Each export loads the HTML with HtmlAgilityPack. Rows come from the
 * table markup or, when a table has an arquivotemp attribute, from the lines of the file it names,
 * which is then deleted. Shared helpers remove images and link attributes, escape ampersands and
 * turn Latin-1 characters into entities. PDF and XLS output is wrapped with CSS from style.css in
 * caminho's parent, while CSV, ODT and ODS go through an embedded XSLT. NReco's converter renders
 * PDFs using the tool and temp files in caminho.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using HtmlAgilityPack;
using iTextSharp.text;
using iTextSharp.text.pdf;
using NReco.PdfGenerator;
using PdfDocument = iTextSharp.text.Document;


namespace Transparencia.Exportacao 
{
    /// <summary>
    /// Exposed to COM with ClassInterfaceType.None, so COM clients reach these methods only through
    /// the IExportador interface; the Guid fixes the class identity in registration.
    /// </summary>
    [ComVisible(true)]
    [Guid("84EF28A2-A5D0-4508-A64C-DEB26A331C38")]
    [ClassInterface(ClassInterfaceType.None)]        
    public class Exportador : IExportador
    {
        /// <summary>
        /// Builds one PDF from all rows of all tables in a single converter call that writes
        /// straight to the file. nomeArquivo "relatorio" gives a name like
        /// "relatorio-k3j2h1g0.p9x.pdf", since GetRandomFileName returns a random 8.3-style name.
        /// </summary>
        public string SalvarHtmlEmPDFFile(string conteudo, string nomeArquivo, string caminho)
        {
            try
            {
                // Only the bottom margin is given here; the other sides keep the converter's own
                // values.
                var pageMargins = new PageMargins { Bottom = 10 };

                var converter = new HtmlToPdfConverter
                {
                    Orientation = PageOrientation.Landscape,
                    Size = NReco.PdfGenerator.PageSize.A4,
                    TempFilesPath = caminho,
                    PdfToolPath = caminho,
                    Margins = pageMargins
                };

                // This cleanup runs on the whole input before parsing; rows later read from
                // arquivotemp files skip it and only pass through RemoveUnwantedTRData.
                var htmlEncode = RemoveUnwantedData(conteudo);

                htmlEncode = EscapeAccentsToHtmlEntities(htmlEncode);

                var randomFileName = nomeArquivo + "-" + Path.GetRandomFileName() + ".pdf";

                var filePath = Path.Combine(caminho, randomFileName);

                var doc = new HtmlDocument();

                doc.LoadHtml(htmlEncode);

                // The XPath "table", relative to the document node, matches only tables at the top
                // level of the input, not nested ones.
                var tableNodes = doc.DocumentNode.SelectNodes("table");

                var cssContent = this.GetCSSContent(caminho);

                //Creates a PDF Document
                var document = new PdfDocument();
                document.SetPageSize(iTextSharp.text.PageSize.A4.Rotate());
                document.Open();

                // htmlEncode is reused from here on as the accumulator for row markup.
                htmlEncode = string.Empty;

                // Convert each node to a string based on their attributes ArquivoTemp and TR, then add them one at the end
                foreach (var node in tableNodes)
                {
                    string[] trDataStringArray;
                    // A table with arquivotemp keeps its rows in an external file, one row of
                    // markup per line; otherwise rows come from the table itself.
                    var atrArquivoTemp = node.Attributes.FirstOrDefault(x => x.Name == "arquivotemp");
                    
                    if (atrArquivoTemp == null)
                    {
                        trDataStringArray = node.SelectNodes("tr|*/tr").Select(x => x.OuterHtml).ToArray();
                    }
                    else
                    {
                        var arquivotemp = atrArquivoTemp.Value;
                        
                        // Lines are decoded with the system default code page, and the file is
                        // deleted right after reading, so each temp file is consumed by only one
                        // export.
                        trDataStringArray = File.ReadAllLines(arquivotemp, Encoding.Default);
                        
                        File.Delete(arquivotemp);
                    }

                    for (var i = 0; i < trDataStringArray.Length; i++)
                    {
                        htmlEncode += RemoveUnwantedTRData(trDataStringArray[i]);
                    }

                }

                // This second escape covers rows taken from temp files; markup already escaped is
                // unaffected, because an entity like &#233; contains no character in the escaped
                // range.
                htmlEncode = EscapeAccentsToHtmlEntities(htmlEncode);

                htmlEncode = ApplyCSSToHtml(cssContent, htmlEncode);

                // All rows go into a single table with id tbTabela, preceded by the CSS inside the
                // html wrapper, and the converter writes directly to filePath.
                converter.GeneratePdf("<table id=\"tbTabela\" style=\"width: 100%; margin: 0 auto;\">" + htmlEncode + "</table>", null, filePath);

                document.Close();

                return filePath;
            }
            catch (Exception ex)
            {
                // Any failure overwrites erro.log in caminho with the exception text, then the
                // exception is rethrown to the caller.
                File.WriteAllText(Path.Combine(caminho, "erro.log"), ex.ToString());

                throw;
            }

        }
        /// <summary>
        /// Renders the rows in chunks so no single converter call gets the whole input. Each chunk
        /// is rendered by the HTML converter into a separate in-memory PDF, and its pages are
        /// copied into one iTextSharp document written to filePath.
        /// </summary>
        public string SalvarHtmlEmPDF(string conteudo, string nomeArquivo, string caminho)
        {
            try
            {
                var converter = new HtmlToPdfConverter
                {
                    Orientation = PageOrientation.Landscape,
                    Size = NReco.PdfGenerator.PageSize.A4,
                    TempFilesPath = caminho,
                    PdfToolPath = caminho
                };

                var htmlEncode = RemoveUnwantedData(conteudo);

                htmlEncode = EscapeAccentsToHtmlEntities(htmlEncode);

                var randomFileName = nomeArquivo + "-" + Path.GetRandomFileName() + ".pdf";

                var filePath = Path.Combine(caminho, randomFileName);

                var doc = new HtmlDocument();

                doc.LoadHtml(htmlEncode);

                var tableNodes = doc.DocumentNode.SelectNodes("table");

                var cssContent = this.GetCSSContent(caminho);

                //Creates a PDF Document 
                using (FileStream fileStream = File.Create(filePath))
                {
                    var document = new PdfDocument();
                    // The writer ties the document to the file stream, so pages added later land
                    // in filePath.
                    var writer = PdfWriter.GetInstance(document, fileStream);
                    document.SetPageSize(iTextSharp.text.PageSize.A4.Rotate());
                    document.Open();


                    // DirectContent is the canvas on which the imported pages are stamped.
                    var pageContent = writer.DirectContent;

                    // Convert each node to a string based on their attributes ArquivoTemp and TR, then add them one by one
                    foreach (var node in tableNodes)
                    {
                        string[] trDataStringArray;
                        
                        var atrArquivoTemp = node.Attributes.FirstOrDefault(x => x.Name == "arquivotemp");
                        
                        if (atrArquivoTemp == null)
                        {
                            trDataStringArray = node.SelectNodes("tr|*/tr").Select(x => x.OuterHtml).ToArray();
                        }
                        else
                        {
                            var arquivotemp = atrArquivoTemp.Value;

                            trDataStringArray = File.ReadAllLines(arquivotemp, Encoding.Default);

                            File.Delete(arquivotemp);
                        }

                        // A chunk is flushed once its markup exceeds 37000 characters, reaches 45
                        // rows, or reaches the table's last row. For 100 short rows this gives
                        // chunks of 45, 45 and 10 rows.
                        var approximatePageSize = 37000;

                        // The accumulator and row counter restart for each table, so a chunk never
                        // mixes rows from two tables.
                        htmlEncode = string.Empty;

                        var linha = 0;

                        for (var i = 0; i < trDataStringArray.Length; i++)
                        {
                            htmlEncode += RemoveUnwantedTRData(trDataStringArray[i]);

                            linha = linha + 1;

                            // The length check runs after appending, so a chunk can pass 37000
                            // characters by up to one row.
                            if (htmlEncode.Length > approximatePageSize || linha == 45 || i == (trDataStringArray.Length - 1))
                            {
                                htmlEncode = EscapeAccentsToHtmlEntities(htmlEncode);

                                htmlEncode = ApplyCSSToHtml(cssContent, htmlEncode);

                                // Each chunk becomes its own table with id tbTabela plus the CSS,
                                // and one chunk may span several pages.
                                var pdfByteArray = converter.GeneratePdf("<table id=\"tbTabela\" style=\"width: 100%; margin: 0 auto;\">" + htmlEncode + "</table>");

                                var reader = new PdfReader(pdfByteArray);

                                // The size is set before NewPage so each page that follows is
                                // landscape A4.
                                document.SetPageSize(iTextSharp.text.PageSize.A4.Rotate());
                               
                                // PdfReader numbers pages from 1.
                                for (var pagina = 1; pagina <= reader.NumberOfPages; pagina++)
                                {
                                    document.NewPage();

                                    var page = writer.GetImportedPage(reader, pagina);

                                    // Each imported page is placed unscaled at the origin of a
                                    // fresh page.
                                    pageContent.AddTemplate(page, 0, 0);
                                }
                                
                                // FreeReader releases the writer's data for this reader once its
                                // pages are copied.
                                writer.FreeReader(reader); //free reader
                                
                                // Reset after each flush so the next chunk starts empty.
                                htmlEncode = string.Empty;

                                linha = 0;
                            }
                        }
                    }

                    // Closing the document finishes the PDF before the using block disposes the
                    // stream.
                    document.Close();
                }

                return filePath;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(caminho, "erro.log"), ex.ToString());
                throw;
            }

        }

        /// <summary>
        /// Produces an .xls file that contains HTML text. Each table's outer markup, or each line
        /// of its arquivotemp file, is cleaned, escaped and concatenated, then wrapped with the
        /// CSS. Temp-file lines are appended without an enclosing table element. There is no catch
        /// here, so exceptions reach the caller and no log is written.
        /// </summary>
        public string SalvarHtmlEmXLS(string conteudo, string nomeArquivo, string caminho)
        {
            var sb = new StringBuilder();

            // Instantiate a new document. 
            var doc = new HtmlDocument();

            doc.LoadHtml(conteudo);

            var tableNodes = doc.DocumentNode.SelectNodes("table");

            // Convert each node to a string based on their attributes ArquivoTemp and TR, then add them one by one
            foreach (var node in tableNodes)
            {
                var atrArquivoTemp = node.Attributes.FirstOrDefault(x => x.Name == "arquivotemp");
                if (atrArquivoTemp == null)
                {
                    // The whole table element is kept, attributes included.
                    var htmlEncode = node.OuterHtml;

                    htmlEncode = RemoveUnwantedData(htmlEncode);

                    htmlEncode = EscapeAccentsToHtmlEntities(htmlEncode);

                    sb.Append(htmlEncode);
                }
                else
                {
                    foreach (var textLine in File.ReadAllLines(atrArquivoTemp.Value, Encoding.Default))
                    {
                        var htmlEncode = RemoveUnwantedData(textLine);

                        htmlEncode = EscapeAccentsToHtmlEntities(htmlEncode);

                        sb.Append(htmlEncode);
                    }

                    File.Delete(atrArquivoTemp.Value);
                }
            }

            var htmlResultado = sb.ToString();

            var cssContent = this.GetCSSContent(caminho);

            htmlResultado = ApplyCSSToHtml(cssContent, htmlResultado);

            var randomFileName = nomeArquivo + "-" + Path.GetRandomFileName() + ".xls";

            var filePath = Path.Combine(caminho, randomFileName);

            // File.WriteAllText writes UTF-8, though Latin-1 characters are already numeric
            // entities by now.
            File.WriteAllText(filePath, htmlResultado);

            return filePath;
        }

        /// <summary>
        /// Turns the tables into attribute-free markup via FixToCSV and wraps it in a div so the
        /// input has one root element. It then runs the embedded XSLT over it and streams the
        /// output into a .csv file.
        /// </summary>
        public string SalvarHtmlEmCSV(string conteudo, string nomeArquivo, string caminho)
        {
            try
            {
                var sb = new StringBuilder();

                // Instantiate a new document. 
                var doc = new HtmlDocument();

                doc.LoadHtml(conteudo);

                var tableNodes = doc.DocumentNode.SelectNodes("table");

                // Convert each node to a string based on their attributes ArquivoTemp and TR, then add them one at the end
                foreach (var node in tableNodes)
                {
                    var atrArquivoTemp = node.Attributes.FirstOrDefault(x => x.Name == "arquivotemp");
                    if (atrArquivoTemp == null)
                    {
                        var htmlEncode = this.FixToCSV(node.OuterHtml);

                        sb.Append(htmlEncode);
                    }
                    else
                    {
                        foreach (var textLine in File.ReadAllLines(atrArquivoTemp.Value, Encoding.Default))
                        {
                            var htmlEncode = this.FixToCSV(textLine);

                            sb.Append(htmlEncode);
                        }

                        File.Delete(atrArquivoTemp.Value);
                    }
                }

                var compiledTransform = GetCompiledTemplate();

                var randomFileName = nomeArquivo + "-" + Path.GetRandomFileName() + ".csv";

                var filePath = Path.Combine(caminho, randomFileName);

                // XmlReader needs well-formed XML here; FixToCSV escapes bare ampersands and drops
                // &nbsp;, which XML does not define.
                using (var reader = new StringReader($"<div>{sb}</div>"))
                {
                    using (Stream stream = File.Create(filePath))
                    {
                        // The null argument passes no XSLT parameters.
                        compiledTransform.Transform(XmlReader.Create(reader), null, stream);

                        // Returning inside the using blocks still disposes the stream and reader
                        // first.
                        return filePath;
                    }
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(caminho, "erro.log"), ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Same pipeline and same embedded csvTransform stylesheet as the CSV export, only with an
        /// .odt extension.
        /// </summary>
        public string SalvarHtmlEmODT(string conteudo, string nomeArquivo, string caminho)
        {
            var sb = new StringBuilder();

            // Instantiate a new document. 
            var doc = new HtmlDocument();

            doc.LoadHtml(conteudo);

            var tableNodes = doc.DocumentNode.SelectNodes("table");

            // Convert each node to a string based on their attributes ArquivoTemp and TR, then add them one at the end
            foreach (var node in tableNodes)
            {
                var atrArquivoTemp = node.Attributes.FirstOrDefault(x => x.Name == "arquivotemp");
                if (atrArquivoTemp == null)
                {
                    var htmlEncode = this.FixToCSV(node.OuterHtml);

                    sb.Append(htmlEncode);
                }
                else
                {
                    foreach (var textLine in File.ReadAllLines(atrArquivoTemp.Value, Encoding.Default))
                    {
                        var htmlEncode = this.FixToCSV(textLine);

                        sb.Append(htmlEncode);
                    }

                    File.Delete(atrArquivoTemp.Value);
                }
            }

            // Only the transform and file write are guarded. A failure there writes a separate
            // .Errlog file, named from nomeArquivo plus a random name, and returns the string
            // "error" instead of throwing; errors while reading the tables above still propagate.
            try
            {
                var compiledTransform = GetCompiledTemplate();

                var randomFileName = nomeArquivo + "-" + Path.GetRandomFileName() + ".odt";

                var filePath = Path.Combine(caminho, randomFileName);

                using (var reader = new StringReader($"<div>{sb}</div>"))
                {
                    using (Stream stream = File.Create(filePath))
                    {
                        compiledTransform.Transform(XmlReader.Create(reader), null, stream);

                        return filePath;
                    }
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(caminho, $"{nomeArquivo}{Path.GetRandomFileName()}.Errlog"),
                    ex.Message + "\n ---------- \n" + ex.StackTrace);
                return "error";
            }
        }
        /// <summary>
        /// Same as the ODT export apart from the .ods extension, including the "error" return when
        /// the transform fails.
        /// </summary>
        public string SalvarHtmlEmODS(string conteudo, string nomeArquivo, string caminho)
        {
            var sb = new StringBuilder();

            // Instantiate a new document. 
            var doc = new HtmlDocument();

            doc.LoadHtml(conteudo);

            var tableNodes = doc.DocumentNode.SelectNodes("table");

            // Convert each node to a string based on their attributes ArquivoTemp and TR, then add them one at the end
            foreach (var node in tableNodes)
            {
                var atrArquivoTemp = node.Attributes.FirstOrDefault(x => x.Name == "arquivotemp");
                if (atrArquivoTemp == null)
                {
                    var htmlEncode = this.FixToCSV(node.OuterHtml);

                    sb.Append(htmlEncode);
                }
                else
                {
                    foreach (var textLine in File.ReadAllLines(atrArquivoTemp.Value, Encoding.Default))
                    {
                        var htmlEncode = this.FixToCSV(textLine);

                        sb.Append(htmlEncode);
                    }

                    File.Delete(atrArquivoTemp.Value);
                }
            }

            try
            {
                var compiledTransform = GetCompiledTemplate();

                var randomFileName = nomeArquivo + "-" + Path.GetRandomFileName() + ".ods";

                var filePath = Path.Combine(caminho, randomFileName);

                using (var reader = new StringReader($"<div>{sb}</div>"))
                {
                    using (Stream stream = File.Create(filePath))
                    {
                        compiledTransform.Transform(XmlReader.Create(reader), null, stream);

                        return filePath;
                    }
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(caminho, $"{nomeArquivo}{Path.GetRandomFileName()}.Errlog"),
                    ex.Message + "\n ---------- \n" + ex.StackTrace);
                return "error";
            }
        }

        /// <summary>
        /// Reads style.css from the parent of caminho, so for a directory base\saida it reads
        /// base\style.css. A missing file yields an empty string, which leaves the style element
        /// empty.
        /// </summary>
        private string GetCSSContent(string caminho)
        {
            var dir = new DirectoryInfo(caminho);

            // When caminho has no parent, the empty string makes this the relative path
            // "style.css", resolved against the current directory.
            var filePath = Path.Combine(dir.Parent?.FullName ?? "", "style.css");

            if (!File.Exists(filePath))
            {
                return string.Empty;
            }

            var textCSSContent = File.ReadAllText(filePath);

            return textCSSContent;
        }

        /// <summary>
        /// Prepares markup for the XSLT exports. It applies the same cleanup as the HTML exports,
        /// strips attributes from structural tags, maps typographic characters to ASCII and removes
        /// control characters.
        /// </summary>
        private string FixToCSV(string conteudo)
        {
            var htmlEncode = RemoveUnwantedData(conteudo);

            htmlEncode = StripAllTags(htmlEncode);

            // Each key is replaced in turn; since every replacement is an ASCII character that is
            // not itself a key, the order of entries does not change the result.
            htmlEncode = CharacterReplacements.Aggregate(htmlEncode, (current, entry) => current.Replace(entry.Key, entry.Value));

            // This also drops newlines, tabs and carriage returns, so lines read from a temp file
            // are joined with no separator.
            htmlEncode = new string(htmlEncode.Where(c => !char.IsControl(c)).ToArray());

            return htmlEncode;
        }

        /// <summary>
        /// Loads the stylesheet embedded as Transparencia.Exportacao.csvTransform.xslt and compiles
        /// it anew on every call; the CSV, ODT and ODS exports all use it.
        /// </summary>
        private static XslCompiledTransform GetCompiledTemplate()
        {
            var assembly = Assembly.GetExecutingAssembly();

            var compiledTransform = new XslCompiledTransform();

            using (var resourceStreamForCsvTransform = assembly.GetManifestResourceStream("Transparencia.Exportacao.csvTransform.xslt"))
            {
                compiledTransform.Load(XmlReader.Create(resourceStreamForCsvTransform));
            }
            return compiledTransform;
        }

        /// <summary>
        /// Produces &lt;html&gt;&lt;style&gt;css&lt;/style&gt;content&lt;/html&gt;, with no head or
        /// body element.
        /// </summary>
        private static string ApplyCSSToHtml(string cssContent, string htmlEncode)
        {
            return "<html>" +
                    $"<style>{cssContent}</style>" +
                    $"{htmlEncode}" +
                    "</html>";
        }

        /// <summary>
        /// Maps typographic characters to plain ASCII look-alikes; only FixToCSV uses it.
        /// </summary>
        private static readonly Dictionary<char, char> CharacterReplacements = new Dictionary<char, char>
        {
            //Left and right double quotes
            { '\u201C', '\u0027' },
            { '\u201D', '\u0027' },
            //En dash
            { '\u2013', '\u002D' },
            //Smart-open and Smart-close single quotes
            { '\u2018', '\u0027' },
            { '\u2019', '\u0027' },
            //Bullet
            { '\u2022', '\u002D' },
            //Dutch Guilder Sign
            { '\u0192', '\u0066' }
        };

        /// <summary>
        /// Replaces opening div, td, tr, th and table tags with their bare form, discarding
        /// attributes, while closing tags and other elements stay as they are. The \b after th
        /// keeps &lt;thead&gt; from being rewritten as &lt;th&gt;.
        /// </summary>
        private string StripAllTags(string htmlEncode)
        {
            htmlEncode = Regex.Replace(htmlEncode, @"<div[^>]*>", @"<div>");
            htmlEncode = Regex.Replace(htmlEncode, @"<td[^>]*>", @"<td>");
            htmlEncode = Regex.Replace(htmlEncode, @"<tr[^>]*>", @"<tr>");
            htmlEncode = Regex.Replace(htmlEncode, @"<th\b[^>]*>", @"<th>");
            htmlEncode = Regex.Replace(htmlEncode, @"<table[^>]*>", @"<table>");
            return htmlEncode;
        }

        /// <summary>
        /// Removes images, strips link attributes, escapes bare ampersands and deletes &amp;nbsp;.
        /// For example, "A &amp; B&amp;nbsp;&lt;img src='x'/&gt;" becomes "A &amp;amp; B".
        /// </summary>
        private string RemoveUnwantedData(string conteudo)
        {
            conteudo = Regex.Replace(conteudo, @"<img[^>]*/>", string.Empty);
            conteudo = Regex.Replace(conteudo, @"<img[^>]*>", string.Empty);
            conteudo = Regex.Replace(conteudo, @"<a[^>]*>", @"<a>");
            // The lookahead skips an & followed by n or by a known named or numeric entity.
            // Without the n exemption, &nbsp; would become &amp;nbsp; and escape the deletion on
            // the next line. As a result, any & directly followed by n is left as is.
            conteudo = Regex.Replace(conteudo, @"&(?!n|(amp|lt|gt|quot|apos|#[0-9]+|#x[0-9a-fA-F]+);)", @"&amp;");
            conteudo = Regex.Replace(conteudo, @"&nbsp;", string.Empty);
            return conteudo;
        }

        /// <summary>
        /// Lighter cleanup used for row markup in the PDF paths: only images and link attributes
        /// are removed, and ampersands and &amp;nbsp; stay untouched.
        /// </summary>
        private string RemoveUnwantedTRData(string conteudo)
        {
            conteudo = Regex.Replace(conteudo, @"<img[^>]*/>", string.Empty);
            conteudo = Regex.Replace(conteudo, @"<img[^>]*>", string.Empty);
            conteudo = Regex.Replace(conteudo, @"<a[^>]*>", @"<a>");
            return conteudo;
        }

        /// <summary>
        /// Replaces each character from U+00A0 to U+00FF with a decimal entity, so é (U+00E9)
        /// becomes &amp;#233;. Characters outside that range pass through unchanged.
        /// </summary>
        private static string EscapeAccentsToHtmlEntities(string source)
        {
            var sourceLen = source.Length;
            var retVal = new StringBuilder();
            for (var i = 0; i < sourceLen; i++)
            {
                var c = source[i];

                if (0xa0 <= c && c < 0x100)
                {
                    // InvariantInfo keeps the digits independent of the current culture.
                    retVal.AppendFormat("&#{0};", ((int)c).ToString(NumberFormatInfo.InvariantInfo));
                }
                else
                {
                    retVal.Append(c);
                }
            }

            return retVal.ToString();
        }
    }
}
