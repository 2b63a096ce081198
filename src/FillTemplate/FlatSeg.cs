using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.FillTemplate;

/// <summary>段落平铺文本里的一段:起点、长度、对应的 <w:t> 叶子,以及是否算作屏障。</summary>
public sealed record FlatSeg(int Start, int Len, Text Leaf, bool Barrier);
