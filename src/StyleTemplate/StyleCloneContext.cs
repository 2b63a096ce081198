/*
 * Pairs a style template creation spec with its source WordprocessingDocument as one immutable
 * value.
 */
using DocumentFormat.OpenXml.Packaging;

namespace Dorroza.NorraTo.StyleTemplate;

public sealed record StyleCloneContext(StyleTemplateCreateSpec Spec, WordprocessingDocument Source);
