using System.Collections.Generic;
using System.IO;
using Malgo;
using MathWorks.MATLAB.NET.Arrays;
using Xunit;

//所有测试在同一个类中顺序执行，因为lasterr与g_ms是静态的
public class cMalgoTests
{
    private static cMalgo start()
    {
        cMalgo.g_ms = new Dictionary<string, MWArray>();
        cMalgo m = new cMalgo();
        Assert.Equal(1, m.malgoinit());
        return m;
    }

    [Fact]
    public void matdata_load_reads_matrix_text_and_struct()
    {
        cMalgo m = start();
        Assert.Equal(1, m.matdata_load("data.mat"));
        Assert.Equal("", m.geterr());
        Assert.Equal(new double[,] { { 1, -2, 3 }, { 4, 5, -6 } }, cMalgo.g_ms["a"].ToArray());
        Assert.Equal("光谱abc", cMalgo.g_ms["s"].ToString());
        MWStructArray st = (MWStructArray)cMalgo.g_ms["st"];
        Assert.Equal(new[] { "x", "name" }, st.Fields.Keys);
        Assert.Equal(new double[,] { { 2.5 } }, st.Fields["x"].ToArray());
        Assert.Equal("ok", st.Fields["name"].ToString());
        Assert.Equal(1, m.matdata_load("model.mat"));//压缩格式
        Assert.True(cMalgo.g_ms.ContainsKey("rf"));
    }

    [Fact]
    public void matdata_load_errors()
    {
        cMalgo m = start();
        Assert.Equal(0, m.matdata_load("nofile.mat"));
        Assert.Equal("文件不存在：nofile.mat", m.geterr());
        string bad = Path.GetTempFileName();
        File.WriteAllText(bad, "not a mat file");
        Assert.Equal(0, m.matdata_load(bad));
        Assert.Equal("请载入正确格式的Mat数据：" + bad, m.geterr());
        Assert.Equal(1, m.matdata_load("data.mat"));
        Assert.Equal(0, m.matdata_load("data.mat"));//变量名重复
        Assert.Equal("请载入正确格式的Mat数据：data.mat", m.geterr());
    }
}
