/*
 * Tests Doc.Split, Doc.Merge and Json.Esc. Split cuts a report into a header label, the findings,
 * an opinion label, the opinion and a trailing signature part. Merge rebuilds a report around new
 * section texts. Esc is checked for its JSON escaping.
 */
using PacsHelper;
using Xunit;

public class DocTests
{
    const string Report = "检查所见：\r\n肝脏正常。\r\n诊断意见：\r\n未见异常。\r\n报告医师：李四";

    [Fact]
    public void SplitFindsSectionsAndTail()
    {
        var p = Doc.Split(Report);
        Assert.True(p.Ok);
        Assert.Equal("肝脏正常。", p.Finding);
        Assert.Equal("未见异常。", p.Opinion);
        Assert.Equal("检查所见：", p.Prefix);
        Assert.Equal("诊断意见：", p.MidLabel);
        Assert.Equal("报告医师：李四", p.Tail);
    }

    [Fact]
    public void SplitSkipsClinicalDiagnosisAndTakesEarliestTail()
    {
        // The clinical-diagnosis line stays in the findings and is not taken as the opinion title.
        // The tail starts at the earlier of the two signature labels.
        var p = Doc.Split("影像所见: 结节。\n临床诊断：咳嗽\n诊断：炎症。审核医师：王五 报告医师：李四");
        Assert.True(p.Ok);
        Assert.Equal("结节。\n临床诊断：咳嗽", p.Finding);
        Assert.Equal("诊断：", p.MidLabel);
        Assert.Equal("炎症。", p.Opinion);
        Assert.Equal("审核医师：王五 报告医师：李四", p.Tail);
    }

    [Theory]
    [InlineData(null, "")]
    [InlineData("", "")]
    [InlineData("没有标题的正文", "没有标题的正文")]
    [InlineData("影像所见：只有所见", "影像所见：只有所见")]
    public void SplitWithoutBothTitlesFails(string doc, string raw)
    {
        // Without both titles, Split fails, keeps the input in Raw (with null as "") and leaves
        // Finding empty.
        var p = Doc.Split(doc);
        Assert.False(p.Ok);
        Assert.Equal(raw, p.Raw);
        Assert.Equal("", p.Finding);
    }

    [Fact]
    public void MergeReplacesSectionsAndKeepsHeaderAndTail()
    {
        // Merge keeps the text before the findings title and puts each section on its own lines.
        // It trims surrounding whitespace and turns LF into CRLF.
        string merged = Doc.Merge(Doc.Split("姓名：张三 检查所见：  旧\r\n诊断意见：旧\r\n报告医师：李四"), "新所见\n第二行", " 新意见\r\n");
        Assert.Equal("姓名：张三 检查所见：\r\n新所见\r\n第二行\r\n诊断意见：\r\n新意见\r\n报告医师：李四", merged);
        var back = Doc.Split(merged);
        Assert.Equal("新所见\r\n第二行", back.Finding);
        Assert.Equal("新意见", back.Opinion);
        // Even with empty findings and a null opinion, Merge still writes both labels and ends in
        // blank lines.
        Assert.EndsWith("意见：\r\n\r\n", Doc.Merge(Doc.Split("所见：a 意见：b"), "", null));
    }

    [Fact]
    public void JsonEscEscapesQuotesControlsAndNonAscii()
    {
        Assert.Equal("null", Json.Esc(null));
        Assert.Equal("\"a\\\"b\\\\c\\r\\n\\t\\u0001\\u4e2d\"", Json.Esc("a\"b\\c\r\n\t\u0001中"));
        Assert.Equal("[]", Json.Arr(new int[0]));
    }
}
