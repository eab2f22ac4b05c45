using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Transparencia.Exportacao
{
    [ComVisible(true)]
    [Guid("F767C5D4-2F9D-4A1A-8573-526CA4E35403")]
        [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ExportadorCSV
    {
        /// <summary>
        /// Metodo que exporta os dados para um arquivo csv
        /// </summary>
        /// <param name="title">Titulo do CSV que terá</param>
        /// <param name="data">String divida por ; e formatada para exportação</param>
        /// <param name="filePath">Caminho do arquivo de destino</param>
        /// <returns>O caminho do arquivo que foi exportado</returns>
        public string Exportar(string title, string data, string filePath)
        {
            // filePath is a prefix, not a folder to combine with, so it must end with a separator.
            // "C:\out\" gives "C:\out\" plus a random name and ".csv".
            string strPath = filePath + Path.GetRandomFileName() + ".csv";

            using (StreamWriter sw = File.CreateText(strPath))
            {
                sw.WriteLine(title);
                // Each '#'-separated segment becomes one line after the title. Any ';' inside a
                // segment is written unchanged.
                string[] array = data.Split('#');
                for (int i = 0; i < array.Length; i++)
                {
                    sw.WriteLine(array[i]);
                }
            }

            return strPath;
        }
    }
}
