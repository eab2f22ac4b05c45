using System;
using System.IO;
using System.Runtime.InteropServices;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace Transparencia.Exportacao
{
    [ComVisible(true)]
    [Guid("93623753-804C-4B2B-A422-53ECBC592E28")]
        [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ExportadorPDF
    {
        /// <summary>
        /// Metodo que exporta os dados para um arquivo pdf
        /// </summary>
        /// <param name="title">Titulo do PDF que terá</param>
        /// <param name="data">String divida por ; e formatada para exportação</param>
        /// <param name="filePath">Caminho do arquivo de destino</param>
        /// <param name="columnsWidth">Larguras das colunas</param>
        /// <returns>O caminho do arquivo que foi exportado</returns>
        public string Exportar(string title, string data, string filePath, int[] columnsWidth)
        {
            // filePath is used as a prefix and must end with a separator, or the random name is
            // glued onto the folder name.
            string strPath = filePath + Path.GetRandomFileName() + ".pdf";

            using (var fileStream = File.Create(strPath))
            {
            
                // A4 landscape, with 25-point left and right margins and 30-point top and bottom
                // margins.
                var document = new Document(PageSize.A4.Rotate(),25,25,30,30);
            
                var writer = PdfWriter.GetInstance(document, fileStream);

                document.Open();

                document.Add(new Paragraph(title));
                document.Add(new Paragraph("\n\n"));
            
                var dataRows = data.Split('#');
                // The first row fixes the column count. Cells wrap to a new table row after that
                // many, so every row needs the same number of ';' fields.
                var dataColumns = dataRows[0].Split(';');

                var table = new PdfPTable(dataColumns.Length)
                {
                    WidthPercentage = 100
                };

                // An empty array gives equal widths. Otherwise its length must match the column
                // count, or iTextSharp rejects it.
                if (columnsWidth.Length > 0)
                {
                    table.SetWidths(columnsWidth);
                }

                var smallFont = new Font(Font.TIMES_ROMAN, 6f, Font.NORMAL);

                foreach (var dataRow in dataRows)
                {
                    foreach(var dataColumn in dataRow.Split(';'))
                    {
                        table.AddCell(new PdfPCell(new Phrase(dataColumn, smallFont)));
                    }    
                }

                document.Add(table);
                document.Close();
                writer.Close();
                fileStream.Close();
            }
            return strPath;
        }
    }
}
