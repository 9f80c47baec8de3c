/*
 * Exercises cMalgo against data.mat and model.mat: loading MAT variables into the static g_ms
 * table, preprocessing through Data_pro, and prediction through model_load and redict_data. Every
 * test first calls start, which replaces g_ms with an empty table and requires malgoinit on a new
 * instance to return 1. A failure is checked by a 0 or null result together with the text from
 * geterr. near compares matrices element by element.
 */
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
        cMalgo.g_ms["a"] = null;
        Assert.Equal(1, m.matdata_load("data.mat"));//重复载入，同名变量取新值
        // A successful load, even a repeated one, is expected to leave geterr empty.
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
    }

    private static void near(double[,] want, double[,] got)
    {
        Assert.Equal(want.GetLength(0), got.GetLength(0));
        Assert.Equal(want.GetLength(1), got.GetLength(1));
        for (int i = 0; i < want.GetLength(0); i++)
            for (int j = 0; j < want.GetLength(1); j++) Assert.Equal(want[i, j], got[i, j], 9);
    }

    [Fact]
    public void Data_pro_methods()
    {
        cMalgo m = start();
        double[,] x = { { 1, 2, 4, 7, 11 } };
        Assert.Same(x, m.Data_pro(x, "NONE", 0, ""));
        // Width 3 uses one point on each side, so each value is half the step across its
        // neighbours, with end indices clamped: first (2-1)/2 = 0.5, last (11-7)/2 = 2.
        near(new double[,] { { 0.5, 1.5, 2.5, 3.5, 2 } }, m.Data_pro(x, "D1st", 3, ""));
        // This is the first derivative taken again on 0.5,1.5,2.5,3.5,2: the last value is
        // (2-3.5)/2 = -0.75.
        near(new double[,] { { 0.5, 1, 1, -0.25, -0.75 } }, m.Data_pro(x, "D2st", 3, ""));
        // The row is padded to 4,0,2,2. The haar detail 2√2 of the pair (4,0) falls below the
        // noise threshold, so both pairs are rebuilt as their means, and the first 3 points are 2.
        near(new double[,] { { 2, 2, 2 } }, m.Data_pro(new double[,] { { 4, 0, 2 } }, "WT", 1, "haar"));
        // Both rows are exact linear functions of the mean spectrum 2,3.5,5, so each row maps onto
        // it.
        near(new double[,] { { 2, 3.5, 5 }, { 2, 3.5, 5 } }, m.Data_pro(new double[,] { { 1, 2, 3 }, { 3, 5, 7 } }, "MSC", 0, ""));
        near(new double[,] { { -1, 0, 1 } }, m.Data_pro(new double[,] { { 1, 2, 3 } }, "SNV", 0, ""));
        near(new double[,] { { 0, 0.25, 1 } }, m.Data_pro(new double[,] { { 2, 4, 10 } }, "MMS", 0, ""));
    }

    [Fact]
    public void Data_pro_errors()
    {
        cMalgo m = start();
        double[,] x = { { 1, 2, 4, 7 } };
        Assert.Null(m.Data_pro(x, "D1st", 2, ""));
        Assert.StartsWith("调用算法D1st出错：", m.geterr());
        Assert.Null(m.Data_pro(x, "WT", 1, "sym5"));
        Assert.StartsWith("调用算法D_noise出错：", m.geterr());
        // An unknown method name gives null but leaves geterr empty.
        Assert.Null(m.Data_pro(x, "XYZ", 3, ""));
        Assert.Equal("", m.geterr());
    }

    [Fact]
    public void redict_data_with_pls_and_random_forest()
    {
        cMalgo m = start();
        double[,] x = { { 1, 3, 5 }, { 3, -1, 0 } }, y = null;
        Assert.Equal(0, m.redict_data(x, ref y));
        Assert.Equal("请先调入模型数据！", m.geterr());
        Assert.Equal(1, m.matdata_load("model.mat"));
        Assert.Equal(1, m.model_load("pls"));//预处理为MMS
        Assert.Equal(1, m.redict_data(x, ref y));
        near(new double[,] { { 6, 10.5 }, { 3, 10 } }, y);
        // Two points per spectrum do not match a model built on three, so the failure comes from
        // the PLS call.
        Assert.Equal(0, m.redict_data(new double[,] { { 1, 2 } }, ref y));
        Assert.StartsWith("调用算法PLS预测出错：", m.geterr());
        Assert.Equal(1, m.model_load("rf"));
        Assert.Equal(1, m.redict_data(x, ref y));
        near(new double[,] { { 6.5 }, { 10.5 } }, y);
        Assert.Equal(0, m.model_load("nope"));
        Assert.Equal("请载入正确格式的模型数据：nope", m.geterr());
        // After the failed model_load, prediction fails even though rf had been loaded before it.
        Assert.Equal(0, m.redict_data(x, ref y));
    }
}
