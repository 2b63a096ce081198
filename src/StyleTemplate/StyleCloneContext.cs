using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.StyleTemplate;

/// <summary>
/// Pairs the template spec with the open document whose styles are copied.
/// </summary>
public sealed record StyleCloneContext(StyleTemplateCreateSpec Spec, WordprocessingDocument Source);
