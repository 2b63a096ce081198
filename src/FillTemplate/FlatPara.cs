using DocumentFormat.OpenXml.Wordprocessing;

namespace Dorroza.NorraTo.FillTemplate;

/// <summary>
/// 段落里的一段展平文字：这一段对应的 <see cref="Text.Text"/> 节点（上级 run 直接相连）——这是
/// 把标记替换回 run 上的锚点——以及它在段落全文里的 [开始,长度)。换行记成屏障段：不挂节点，
/// 段落里的换行区分不出手打回车和换行符，占位符又不该横跨它，所以只让自己那一段匹配上、替换
/// 时不碰它。
/// </summary>
public sealed class FlatPara
{
    public required string Text { get; init; }

    public required IReadOnlyList<FlatSeg> Segs { get; init; }

    /// <summary>
    /// A barrier counts only when it starts inside [start,end); one sitting exactly at end does not
    /// split the range.
    /// </summary>
    public bool SpansBarrier(int start, int end)
    {
        foreach (var b in Segs)
        {
            if (b.Barrier && b.Start >= start && b.Start < end)
            {
                return true;
            }
        }
        return false;
    }
}
