// 替代件：代替MATLAB编译的算法组件Malgorithm.Malgo（需MATLAB Runtime，此处无法获得），
// 只含cMalgo调用的方法，用C#完成真实计算；各方法均为生成代码的形式，出错时抛出异常
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using MathWorks.MATLAB.NET.Arrays;

namespace Malgorithm
{
    public class Malgo
    {
        //读取MAT 5格式文件（小端，可压缩），argsOut[0]为变量结构体，argsOut[1]为逗号分隔的变量名
        public void loada(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            byte[] b = File.ReadAllBytes(argsIn[0].ToString());
            if (b.Length < 128 || BitConverter.ToUInt16(b, 124) != 0x0100 || b[126] != 'I' || b[127] != 'M')
                throw new InvalidDataException("不是MAT 5格式数据");
            MWStructArray st = new MWStructArray();
            for (int p = 128; p < b.Length;)
            {
                int t = elem(b, ref p, out byte[] d);
                if (t == 15)//miCOMPRESSED
                {
                    MemoryStream ms = new MemoryStream();
                    new ZLibStream(new MemoryStream(d), CompressionMode.Decompress).CopyTo(ms);
                    int q = 0;
                    t = elem(ms.ToArray(), ref q, out d);
                }
                if (t != 14) throw new InvalidDataException("数据元素类型错误：" + t);
                MWArray v = matrix(d, out string name);
                st.Fields.Add(name, v);
            }
            argsOut[0] = st;
            argsOut[1] = string.Join(",", st.Fields.Keys);
        }

        //读取一个数据元素（含小数据元素），p移到下一元素，返回数据类型
        private static int elem(byte[] b, ref int p, out byte[] d)
        {
            int t = BitConverter.ToInt32(b, p), n = BitConverter.ToInt32(b, p + 4);
            if (t >> 16 != 0)
            {
                d = b[(p + 4)..(p + 4 + (t >> 16))];
                p += 8;
                return t & 0xFFFF;
            }
            d = b[(p + 8)..(p + 8 + n)];
            p += 8 + (t == 15 ? n : (n + 7) & ~7);
            return t;
        }

        //解析miMATRIX：数值与逻辑二维数组、字符数组、1x1结构体
        private static MWArray matrix(byte[] b, out string name)
        {
            int p = 0;
            elem(b, ref p, out byte[] flags);
            elem(b, ref p, out byte[] dims);
            elem(b, ref p, out byte[] nm);
            name = Encoding.UTF8.GetString(nm);
            int c = flags[0], r = BitConverter.ToInt32(dims, 0), k = BitConverter.ToInt32(dims, 4);
            if (dims.Length != 8) throw new NotSupportedException("只支持二维数组：" + name);
            if (c == 4)//mxCHAR
            {
                int t = elem(b, ref p, out byte[] d);
                return new MWCharArray(t == 16 ? Encoding.UTF8.GetString(d) : new string(Array.ConvertAll(num(t, d), v => (char)v)));
            }
            if (c >= 6 && c <= 15)//数值类
            {
                double[] v = num(elem(b, ref p, out byte[] d), d);
                double[,] a = new double[r, k];
                for (int i = 0; i < v.Length; i++) a[i % r, i / r] = v[i];//按列存储
                return new MWNumericArray(a);
            }
            if (c != 2 || r * k != 1) throw new NotSupportedException("不支持的MAT数据类型：" + name);
            elem(b, ref p, out byte[] len);
            elem(b, ref p, out byte[] names);
            int w = BitConverter.ToInt32(len, 0);
            MWStructArray st = new MWStructArray();
            for (int i = 0; i < names.Length / w; i++)
            {
                if (elem(b, ref p, out byte[] d) != 14) throw new InvalidDataException("结构体字段格式错误");
                st.Fields.Add(Encoding.UTF8.GetString(names, i * w, w).TrimEnd('\0'), matrix(d, out _));
            }
            return st;
        }

        //按存储类型把数据转为double
        private static double[] num(int t, byte[] d)
        {
            int w = t switch { 1 or 2 => 1, 3 or 4 or 17 => 2, 5 or 6 or 7 => 4, 9 or 12 or 13 => 8, _ => throw new NotSupportedException("不支持的存储类型：" + t) };
            double[] v = new double[d.Length / w];
            for (int i = 0; i < v.Length; i++)
            {
                int o = i * w;
                v[i] = t switch
                {
                    1 => (sbyte)d[o], 2 => d[o], 3 => BitConverter.ToInt16(d, o), 4 or 17 => BitConverter.ToUInt16(d, o),
                    5 => BitConverter.ToInt32(d, o), 6 => BitConverter.ToUInt32(d, o), 7 => BitConverter.ToSingle(d, o),
                    9 => BitConverter.ToDouble(d, o), 12 => BitConverter.ToInt64(d, o), _ => BitConverter.ToUInt64(d, o)
                };
            }
            return v;
        }

        //取结构体中指定名称的变量
        public void Getvar(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            argsOut[0] = ((MWStructArray)argsIn[0]).Fields[argsIn[1].ToString()];
        }

        private static double[,] mat(MWArray a) => (double[,])a.ToArray();

        private static double[,] field(MWArray st, string name) => mat(((MWStructArray)st).Fields[name]);

        //对每一行光谱做处理，结果与输入同维
        private static MWArray rows(MWArray x, Func<double[], double[]> f)
        {
            double[,] a = mat(x);
            int n = a.GetLength(0), p = a.GetLength(1);
            double[,] y = new double[n, p];
            for (int i = 0; i < n; i++)
            {
                double[] r = f(Enumerable.Range(0, p).Select(j => a[i, j]).ToArray());
                for (int j = 0; j < p; j++) y[i, j] = r[j];
            }
            return new MWNumericArray(y);
        }

        //Savitzky-Golay一阶导数：以各点为中心、两侧各m点的最小二乘直线斜率，端点下标截断
        private static double[] deriv(double[] r, int m)
        {
            double s = m * (m + 1) * (2 * m + 1) / 3.0;
            return Enumerable.Range(0, r.Length).Select(i => Enumerable.Range(-m, 2 * m + 1).Sum(j => j * r[Math.Clamp(i + j, 0, r.Length - 1)]) / s).ToArray();
        }

        private static int window(MWArray w)
        {
            int n = (int)mat(w)[0, 0];
            if (n < 3) throw new ArgumentException("窗口宽度不能小于3：" + n);
            return n / 2;
        }

        public void D1st(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            int m = window(argsIn[1]);
            argsOut[0] = rows(argsIn[0], r => deriv(r, m));
        }

        public void D2st(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            int m = window(argsIn[1]);
            argsOut[0] = rows(argsIn[0], r => deriv(deriv(r, m), m));
        }

        //正交小波的分解低通滤波器
        private static readonly Dictionary<string, double[]> wavelets = new Dictionary<string, double[]>
        {
            ["haar"] = new[] { Math.Sqrt(0.5), Math.Sqrt(0.5) },
            ["db1"] = new[] { Math.Sqrt(0.5), Math.Sqrt(0.5) },
            ["db2"] = new[] { 0.4829629131445341, 0.8365163037378079, 0.2241438680420134, -0.1294095225512604 },
            ["db3"] = new[] { 0.3326705529500825, 0.8068915093110924, 0.4598775021184914, -0.1350110200102546, -0.0854412738820267, 0.0352262918857095 },
            ["db4"] = new[] { 0.2303778133088964, 0.7148465705529155, 0.6308807679298587, -0.0279837694168599, -0.1870348117190931, 0.0308413818355607, 0.0328830116668852, -0.0105974017850690 },
        };

        //高通滤波器 g(j) = (-1)^j h(L-1-j)
        private static double hi(double[] h, int j) => (j % 2 == 0 ? 1 : -1) * h[h.Length - 1 - j];

        //小波去噪：周期延拓的正交小波分解，细节系数软阈值 sigma*sqrt(2ln n)，再重构
        public void D_noise(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            int lev = (int)mat(argsIn[1])[0, 0];
            double[] h = wavelets.TryGetValue(argsIn[2].ToString(), out double[] f) ? f : throw new ArgumentException("未知小波函数：" + argsIn[2]);
            argsOut[0] = rows(argsIn[0], r =>
            {
                int p = r.Length, n = ((p - 1 >> lev) + 1) << lev;//补齐到2^lev的倍数
                double[] x = r.Concat(Enumerable.Repeat(r[p - 1], n - p)).ToArray();
                List<double[]> ds = new List<double[]>();
                for (int l = 0; l < lev; l++)
                {
                    double[] a = new double[x.Length / 2], d = new double[x.Length / 2];
                    for (int k = 0; k < a.Length; k++)
                        for (int j = 0; j < h.Length; j++)
                        {
                            a[k] += h[j] * x[(2 * k + j) % x.Length];
                            d[k] += hi(h, j) * x[(2 * k + j) % x.Length];
                        }
                    ds.Add(d);
                    x = a;
                }
                double[] s = ds[0].Select(Math.Abs).Order().ToArray();
                double t = (s[(s.Length - 1) / 2] + s[s.Length / 2]) / 2 / 0.6745 * Math.Sqrt(2 * Math.Log(p));
                for (int l = lev - 1; l >= 0; l--)
                {
                    double[] y = new double[x.Length * 2], d = ds[l].Select(v => Math.Sign(v) * Math.Max(Math.Abs(v) - t, 0)).ToArray();
                    for (int k = 0; k < x.Length; k++)
                        for (int j = 0; j < h.Length; j++)
                            y[(2 * k + j) % y.Length] += h[j] * x[k] + hi(h, j) * d[k];
                    x = y;
                }
                return x[..p];
            });
        }

        //多元散射校正：以平均光谱m为参比，最小二乘拟合 row = a + b*m，返回 (row - a)/b
        public void msc(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            double[,] x = mat(argsIn[0]);
            double[] m = Enumerable.Range(0, x.GetLength(1)).Select(j => Enumerable.Range(0, x.GetLength(0)).Average(i => x[i, j])).ToArray();
            double mm = m.Average(), sxx = m.Sum(v => (v - mm) * (v - mm));
            argsOut[0] = rows(argsIn[0], r =>
            {
                double rm = r.Average(), b = m.Select((v, j) => (v - mm) * (r[j] - rm)).Sum() / sxx, a = rm - b * mm;
                return r.Select(v => (v - a) / b).ToArray();
            });
        }

        //标准正态变量变换：(row - 均值)/标准差(n-1)
        public void snv(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            argsOut[0] = rows(argsIn[0], r =>
            {
                double m = r.Average(), s = Math.Sqrt(r.Sum(v => (v - m) * (v - m)) / (r.Length - 1));
                return r.Select(v => (v - m) / s).ToArray();
            });
        }

        //最小最大归一化：(row - min)/(max - min)
        public void MMS(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            argsOut[0] = rows(argsIn[0], r =>
            {
                double min = r.Min(), max = r.Max();
                return r.Select(v => (v - min) / (max - min)).ToArray();
            });
        }

        //PLS预测：Ypred = X*B + b0，每个组分一列
        public void pls_mpro(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            double[,] x = mat(argsIn[0]), B = field(argsIn[1], "B"), b0 = field(argsIn[1], "b0");
            if (x.GetLength(1) != B.GetLength(0)) throw new ArgumentException("光谱点数与模型系数维数不一致");
            double[,] y = new double[x.GetLength(0), B.GetLength(1)];
            for (int i = 0; i < y.GetLength(0); i++)
                for (int c = 0; c < y.GetLength(1); c++)
                {
                    y[i, c] = b0[0, c];
                    for (int j = 0; j < B.GetLength(0); j++) y[i, c] += x[i, j] * B[j, c];
                }
            argsOut[0] = new MWNumericArray(y);
        }

        //随机森林回归预测：各树叶节点值的均值；节点与变量编号从1开始，left为0即叶节点
        public void regRF_predict(int numArgsOut, ref MWArray[] argsOut, MWArray[] argsIn)
        {
            double[,] x = mat(argsIn[0]), left = field(argsIn[1], "left"), right = field(argsIn[1], "right"),
                var = field(argsIn[1], "var"), split = field(argsIn[1], "split"), value = field(argsIn[1], "value");
            int trees = left.GetLength(1);
            double[,] y = new double[x.GetLength(0), 1];
            for (int i = 0; i < y.GetLength(0); i++)
                for (int t = 0; t < trees; t++)
                {
                    int j = 0;
                    while (left[j, t] != 0)
                        j = (int)(x[i, (int)var[j, t] - 1] <= split[j, t] ? left[j, t] : right[j, t]) - 1;
                    y[i, 0] += value[j, t] / trees;
                }
            argsOut[0] = new MWNumericArray(y);
        }
    }
}
