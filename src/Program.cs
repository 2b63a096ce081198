/*
 * Sets up the RPC process: each method name is registered against its handler's HandleAsync, and
 * the server then runs with the filled registry.
 */
using Dorroza.NorraTo.Handlers;
using Dorroza.NorraTo.Rpc;

internal class Program
{
    private static async Task Main(string[] args)
    {
        var registry = new MethodRegistry();

        // Names are grouped by prefix for Word documents, Excel workbooks and PDF; pdf.textLayer
        // is served by PdfReadHandler.
        registry.Register("docx.read", DocxReadHandler.HandleAsync);
        registry.Register("docx.edit", DocxEditHandler.HandleAsync);
        registry.Register("docx.tableEdit", DocxTableEditHandler.HandleAsync);
        registry.Register("docx.locate", DocxLocateHandler.HandleAsync);
        registry.Register("docx.create", DocxCreateHandler.HandleAsync);
        registry.Register("docx.suggestApply", DocxSuggestHandler.HandleAsync);
        registry.Register("docx.toHtml", DocxToHtmlHandler.HandleAsync);
        registry.Register("docx.styleExtract", DocxStyleExtractHandler.HandleAsync);
        registry.Register("docx.templateScan", DocxTemplateScanHandler.HandleAsync);
        registry.Register("docx.templateRender", DocxTemplateRenderHandler.HandleAsync);
        registry.Register("docx.overlayRender", DocxOverlayRenderHandler.HandleAsync);
        registry.Register("xlsx.read", XlsxReadHandler.HandleAsync);
        registry.Register("xlsx.edit", XlsxEditHandler.HandleAsync);
        registry.Register("xlsx.create", XlsxCreateHandler.HandleAsync);
        registry.Register("xlsx.toHtml", XlsxToHtmlHandler.HandleAsync);
        registry.Register("pdf.textLayer", PdfReadHandler.HandleAsync);

        // Registration must be complete before this call, since the registry is handed to the
        // server here; Main stays here until RunAsync completes.
        await RpcServer.RunAsync(registry);
    }
}
