/*
 * Declares the COM-visible export contract that Exportador implements. Each of its six methods
 * takes HTML content, a base file name and a directory, and returns the path of the file it
 * writes.
 */
using System;
using System.Runtime.InteropServices;

namespace Transparencia.Exportacao
{
    /// <summary>
    /// A dual interface lets COM clients bind early through the vtable or late through IDispatch.
    /// </summary>
    [ComVisible(true)]
    [Guid("CE6DC326-F597-42DD-8CB1-9A09E8645394")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IExportador
    {
        string SalvarHtmlEmPDF(string conteudo, string nomeArquivo, string caminho);
        
        string SalvarHtmlEmPDFFile(string conteudo, string nomeArquivo, string caminho);
        
        string SalvarHtmlEmXLS(string conteudo, string nomeArquivo, string caminho);
        
        string SalvarHtmlEmCSV(string conteudo, string nomeArquivo, string caminho);
        
        string SalvarHtmlEmODT(string conteudo, string nomeArquivo, string caminho);
        
        string SalvarHtmlEmODS(string conteudo, string nomeArquivo, string caminho);
    }
}
