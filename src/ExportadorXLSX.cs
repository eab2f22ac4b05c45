using System;
using System.IO;
using System.Runtime.InteropServices;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
namespace Transparencia.Exportacao
{
    [ComVisible(true)]
    [Guid("DC21236F-ED54-450D-9A0F-945FEEE449FE")]
        [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ExportadorXLSX
    {
        /// <summary>
        /// Metodo que exporta os dados para um arquivo xlsx
        /// </summary>
        /// <param name="title">Titulo da planilha que terá</param>
        /// <param name="data">String divida por ; e formatada para exportação</param>
        /// <param name="filePath">Caminho do arquivo de destino</param>
        /// <returns>O caminho do arquivo que foi exportado</returns>
        public string Exportar(string title, string data, string filePath)
        {
            IWorkbook wb = new XSSFWorkbook();
            // The sheet name is stripped of characters Excel forbids and truncated, while cell A1
            // keeps the title unchanged.
            ISheet ws = wb.CreateSheet(WorkbookUtil.CreateSafeSheetName(title));

            ICell cell = ws.CreateRow(0).CreateCell(0); 
            cell.SetCellValue(title); 

            var dataRows = data.Split('#');
            
            for(int i = 0; i < dataRows.Length; i++)
            {
                var dataColumns = dataRows[i].Split(';');

                // Data starts at row 1 because row 0 holds the title. Every value is stored as
                // text, numbers included.
                IRow row = ws.CreateRow(i + 1); 

                for (int j = 0; j < dataColumns.Length; j++)
                {
                     row.CreateCell(j).SetCellValue(dataColumns[j]);
                }    
            }
            
            // filePath is a prefix and must end with a separator.
            var strPath = filePath + Path.GetRandomFileName() + ".xlsx";
            
            var fs = File.Create(strPath);

            wb.Write(fs);
            
            fs.Close();  
            
            return strPath;
        } 
    }   
}
