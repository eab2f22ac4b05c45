using System;
using System.IO;

namespace Transparencia.Exportacao.Exemplo
{
    /// <summary>
    /// Plays the caller of the library: calls each export and prints the path it returns.
    /// Arguments: the output folder, an HTML file holding the tables, a title, and the rows
    /// ('#' between rows, ';' between columns).
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var caminho = Path.GetFullPath(args[0]);
            var conteudo = File.ReadAllText(args[1]);
            var title = args[2];
            var data = args[3];

            IExportador exportador = new Exportador();
            Console.WriteLine(exportador.SalvarHtmlEmPDF(conteudo, title, caminho));
            Console.WriteLine(exportador.SalvarHtmlEmPDFFile(conteudo, title, caminho));
            Console.WriteLine(exportador.SalvarHtmlEmXLS(conteudo, title, caminho));
            Console.WriteLine(exportador.SalvarHtmlEmCSV(conteudo, title, caminho));
            Console.WriteLine(exportador.SalvarHtmlEmODT(conteudo, title, caminho));
            Console.WriteLine(exportador.SalvarHtmlEmODS(conteudo, title, caminho));

            var filePath = caminho + Path.DirectorySeparatorChar;
            Console.WriteLine(new ExportadorCSV().Exportar(title, data, filePath));
            Console.WriteLine(new ExportadorPDF().Exportar(title, data, filePath, new int[0]));
            Console.WriteLine(new ExportadorXLSX().Exportar(title, data, filePath));
        }
    }
}
