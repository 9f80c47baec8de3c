/*
 * Wraps a compiled MATLAB algorithm object so that C# code can load MAT files, pick a stored
 * quantitative model and predict values for spectra. malgoinit must run first because it creates
 * gmc, and the caller must assign g_ms before any load. matdata_load copies every variable named
 * in a MAT file into g_ms, and model_load reads one named struct from g_ms into the public
 * parameter and metric fields. redict_data then preprocesses test spectra through Data_pro and
 * runs either pls_mpro or regRF_predict. Methods return 1 on success and 0 on failure, leaving a
 * message in the static lasterr, which every instance shares.
 */
using System;
using System.IO;

//加载定量分析算法函数
using Malgorithm;

//加载MRC编译代码必须增加的程序集
using MathWorks.MATLAB.NET.Arrays;
using MathWorks.MATLAB.NET.Utility;
using System.Collections.Generic;//泛型集合


namespace Malgo
{
    /// <summary>
    /// Both lasterr and g_ms are static, so a load or an error in one instance is visible to every
    /// other instance.
    /// </summary>
    public class cMalgo//定量算法调用环境对象--cMalgo类
    {
        /// <summary>
        /// gmc stays null until malgoinit succeeds, and every method that calls into the algorithms
        /// depends on it.
        /// </summary>
        public Malgorithm.Malgo gmc;//算法环境对象
        public static string lasterr; //最后错误信息
        /// <summary>
        /// This dictionary is not created by cMalgo, so the caller must assign it before
        /// matdata_load is called. Keys are MAT variable names; a later load of the same name
        /// replaces the stored value.
        /// </summary>
        public static Dictionary<string, MWArray> g_ms;//全局结构体储存空间，存储Mat文件中导入的变量

        /// <summary>
        /// model_load assigns model before reading any fields, so a later failed field read leaves
        /// model pointing at the new struct while hasmodel stays false.
        /// </summary>
        public MWArray model;  //存储读取的模型数据
        /// <summary>
        /// model_load sets hasmodel to true only after every field read has succeeded.
        /// </summary>
        private bool hasmodel = false;//是否已经导入模型
        //模型评估参数数据

        public double[,] R;            //相关框数组 
        /// <summary>
        /// Like R, these matrices come from Get_stru_numval in model_load and are null when the
        /// matching struct field is not numeric.
        /// </summary>
        public double[,] RMSE;         //RMSE矩阵，维数为组分数*潜变量主因子数 
        public double[,] rmse;         //RMSE矩阵，维数为组分数*潜变量主因子数 
        public double[,] r;            //相关系数矩阵，维数为组分数*潜变量主因子数 
        public double[,] rr;           //确定系数矩阵，维数为组分数*潜变量主因子数 
        public double[,] MAE;          //MAE矩阵，维数为组分数*潜变量主因子数 
        public double[,] RSD;          //RSD矩阵，维数为组分数*潜变量主因子数 

        //模型参数
        public int prenw;    //预处理窗口
        /// <summary>
        /// lv and k, like prenw, take element [0,0] of a numeric field, so a non-numeric field
        /// gives null, the indexing throws and model_load returns 0.
        /// </summary>
        public int lv;      //潜变量数
        public int k;       //保留的主因子数
        public string Pretreatment; //预处理方法
        /// <summary>
        /// redict_data runs pls_mpro only when code is exactly "PLS", and the random forest path
        /// for any other value, including "pls" or an empty string.
        /// </summary>
        public string code;    //定量算法名称--PLS等
        /// <summary>
        /// Data_pro uses xfun only in the "WT" branch, where it is passed to D_noise as a character
        /// array.
        /// </summary>
        public string xfun;

        //
        //mc对象初始化，调出mat的运行环境
        //
        public int malgoinit()//算法环境初始化
        {
            try
            {
                // If the runtime cannot start, the constructor throws, and the catch turns that
                // into a return of 0 with a message.
                gmc = new Malgorithm.Malgo();//运行MATLAB程序成员对象
                return 1;
            }
            //在MATLAB运行没有安装的情况
            catch (Exception e)
            {
                lasterr = "MRC运行环境出错：" + e.Message.ToString();
                return 0;
            }
        }

        /// <summary>
        /// 获取最后一句错误信息
        /// </summary>
        /// <returns></returns>
        public string geterr()
        {
            return lasterr;
        }//最后的错误提示信息
        public int matdata_load(string filename) //mat结构体数据导入
        {
            // The existence check runs first, so a missing file gets its own message, separate
            // from the format error used for every failure inside the try.
            if (!File.Exists(filename))
            {
                lasterr = "文件不存在：" + filename;
                return 0;
            }

            try
            {
                MWArray[] argin = new MWArray[] { filename };
                MWArray[] argout = new MWArray[2];//argout={stri,strb}
                // loada needs gmc, so malgoinit must have returned 1 first. g_ms must also be
                // created before this call, or storing below fails and is reported as a format
                // error.
                gmc.loada(2, ref argout, argin);//stri: 结构体对象
                MWArray stri = argout[0];
                // loada's second output is a comma-separated list of variable names; for "a,b" the
                // loop makes two Getvar calls and stores g_ms["a"] and g_ms["b"]. Names are not
                // trimmed, so "a, b" would store the key " b".
                string strb = argout[1].ToString();
                string[] strmats = strb.Split(',');
                for (int i = 0; i < strmats.GetLength(0); i++)//文件循环处理
                {
                    strb = strmats[i];//逐次处理每个需要导入的变量
                    MWArray[] args = new MWArray[] { stri, strb };
                    MWArray[] arg_out = new MWArray[1];
                    gmc.Getvar(1, ref arg_out, args);
                    MWArray gst = arg_out[0];//提取结构体中指定的变量
                    // If any variable fails, control jumps to the catch, but variables already
                    // stored from the same file stay in g_ms while the method returns 0.
                    g_ms[strb] = gst;//存入结构体全局数组变量中，以备后续调用，同名变量以新载入的为准
                }
            }
            catch //数据格式不正确
            {
                lasterr = "请载入正确格式的Mat数据：" + filename;
                return 0;
            }
            // Only a successful load clears lasterr, so the message from an earlier failure does
            // not linger.
            lasterr = "";
            return 1;
        }



        //调入模型：取出matdata_load存入g_ms中指定名称的模型结构体，读取模型参数
        public int model_load(string name)
        {
            // Resetting hasmodel first means a failure partway through blocks prediction, even
            // though fields assigned before the failure keep their new values.
            hasmodel = false;
            try
            {
                // A name that is not in g_ms throws here and is reported as bad model data.
                model = g_ms[name];
                code = Get_stru_val(model, "code").ToString();
                Pretreatment = Get_stru_val(model, "Pretreatment").ToString();
                xfun = Get_stru_val(model, "xfun").ToString();
                // The cast truncates toward zero: a stored 5.7 becomes 5, and 5.0 becomes 5.
                prenw = (int)Get_stru_numval(model, "prenw")[0, 0];
                lv = (int)Get_stru_numval(model, "lv")[0, 0];
                k = (int)Get_stru_numval(model, "k")[0, 0];
                R = Get_stru_numval(model, "R");
                RMSE = Get_stru_numval(model, "RMSE");
                rmse = Get_stru_numval(model, "rmse");
                r = Get_stru_numval(model, "r");
                rr = Get_stru_numval(model, "rr");
                MAE = Get_stru_numval(model, "MAE");
                RSD = Get_stru_numval(model, "RSD");
                hasmodel = true;
            }
            catch //模型数据不正确
            {
                lasterr = "请载入正确格式的模型数据：" + name;
                return 0;
            }
            lasterr = "";
            return 1;
        }

        //
        //调用定量算法模式预测指定测试数据
        public int redict_data(double[,] testx, ref double[,] ypred)
        {
            // hasmodel is set only by model_load, so this returns 0 until a model is loaded.
            if (!hasmodel)
            {
                lasterr = "请先调入模型数据！";
                return 0;
            }

            // Preprocessing runs first with the model's own Pretreatment, prenw and xfun, so test
            // spectra get the same treatment as the training data. A null return from Data_pro is
            // cast and sent on inside the try, and the failure then surfaces as a prediction error
            // whose message replaces the one Data_pro left in lasterr.
            MWNumericArray pred;
            //调用定量算法，每次预测结果为一列，返回所有结果
            MWArray[] argout = new MWArray[1];
            //argout: Ypred-返回的预测值结果矩阵
            try
            {
                // The algorithms receive two arguments in a fixed order: the preprocessed matrix
                // first, then the whole model struct.
                MWArray[] argin = new MWArray[] { (MWNumericArray)Data_pro(testx, Pretreatment, prenw, xfun), model };
                if (code == "PLS")
                {
                    gmc.pls_mpro(1, ref argout, argin);
                    pred = (MWNumericArray)argout[0];

                    /* 返回矩阵数据 */
                    ypred = (double[,])pred.ToArray();
                }
                else//其余情况调用随机森林回归预测
                {
                    gmc.regRF_predict(1, ref argout, argin);
                    pred = (MWNumericArray)argout[0];

                    /* 返回矩阵数据 */
                    ypred = (double[,])pred.ToArray();
                }
                return 1;
            }
            catch (Exception e) {
                // The message names the model's code, so the caller can tell which algorithm
                // failed.
                lasterr = "调用算法" + code + "预测出错：" + e.Message.ToString();
                return 0;
            }

        }

        //获取结构体变量指定键的值(MWArray格式)
        private MWArray Get_stru_val(MWArray gst, string lskey)
        {
            // Getvar looks up a field by key in the given struct, and both helpers rely on it. Any
            // exception it raises propagates to the calling method's catch block.
            MWArray[] args = new MWArray[] { gst, lskey };
            MWArray[] arg_out = new MWArray[1];
            gmc.Getvar(1, ref arg_out, args);
            return arg_out[0];
        }

        //获取结构体变量指定键的值(double[,])
        private double[,] Get_stru_numval(MWArray gst, string lskey)
        {
            MWArray[] args = new MWArray[] { gst, lskey };
            MWArray[] arg_out = new MWArray[1];
            gmc.Getvar(1, ref arg_out, args);
            MWArray val = arg_out[0];
            // A non-numeric value, such as a string, returns null instead of throwing.
            if (val.IsNumericArray)
            {
                return (double[,])val.ToArray();
            }
            else return null;
        }

        //对输入的光谱数据进行预处理
        public double[,] Data_pro(double[,] asx, string ff, int inw,string xfun)
        {
            // Clearing the message at the start means a successful preprocessing step leaves
            // lasterr empty.
            lasterr = "";//清除错误信息

            // For "NONE" the caller's own array instance is returned unchanged.
            if (ff == "NONE") return asx;

            MWArray[] argin = new MWArray[] { new MWNumericArray(asx) };//equalData为拉直的光谱矩阵，也即要进行预处理的数据
            MWNumericArray result;
            switch (ff)
            {
                //以下为光谱预处理方法
                case "D1st":
                    // D1st and D2st both take the matrix plus the window size inw.
                    MWNumericArray window = new MWNumericArray(inw);
                    argin = new MWArray[] { new MWNumericArray(asx), window };//equalData为拉直的光谱矩阵
                    MWArray[] argout = new MWArray[1];//argout对为输出
                    try
                    {
                        gmc.D1st(1, ref argout, argin);
                        result = (MWNumericArray)argout[0];
                        return (double[,])result.ToArray();
                    }
                    catch (Exception e)
                    {
                        lasterr = "调用算法D1st出错：" + e.Message.ToString();
                        // Each break leaves the switch and reaches return null, so a failure shows
                        // up as a null result with lasterr set.
                        break;
                    }
                case "D2st":
                    window = new MWNumericArray(inw);
                    argin = new MWArray[] { new MWNumericArray(asx), window };//equalData为拉直的光谱矩阵
                    argout = new MWArray[1];//argout对为输出
                    try
                    {
                        gmc.D2st(1, ref argout, argin);
                        result = (MWNumericArray)argout[0];
                        return (double[,])result.ToArray();
                    }
                    catch (Exception e)
                    {
                        lasterr = "调用算法D2st出错：" + e.Message.ToString();
                        break;
                    }
                case "WT":
                    window = new MWNumericArray(inw);//窗口数
                    // For "WT", D_noise receives the matrix, the window size and xfun as a third
                    // argument.
                    MWCharArray mwc = new MWCharArray(xfun);//小波函数
                    argin = new MWArray[] { new MWNumericArray(asx), window, mwc };//equalData为拉直的光谱矩阵
                    argout = new MWArray[1];//argout对为输出
                    try
                    {
                        gmc.D_noise(1, ref argout, argin);
                        result = (MWNumericArray)argout[0];
                        return (double[,])result.ToArray();
                    }
                    catch (Exception e)
                    {
                        lasterr = "调用算法D_noise出错：" + e.Message.ToString();
                        break;
                    }
                case "MSC":
                    // MSC, SNV and MMS take only the matrix, so inw and xfun have no effect on
                    // them.
                    argin = new MWArray[] { new MWNumericArray(asx) };//equalData为拉直的光谱矩阵
                    argout = new MWArray[1];//argout对为输出
                    try
                    {
                        gmc.msc(1, ref argout, argin);
                        result = (MWNumericArray)argout[0];
                        return (double[,])result.ToArray();
                    }
                    catch (Exception e)
                    {
                        lasterr = "调用算法MSC出错：" + e.Message.ToString();
                        break;
                    }
                case "SNV":
                    argin = new MWArray[] { new MWNumericArray(asx) };//equalData为拉直的光谱矩阵
                    argout = new MWArray[1];//argout对为输出
                    try
                    {
                        gmc.snv(1, ref argout, argin);
                        result = (MWNumericArray)argout[0];
                        return (double[,])result.ToArray();
                    }
                    catch (Exception e)
                    {
                        lasterr = "调用算法SNV出错：" + e.Message.ToString();
                        break;
                    }
                case "MMS":
                    argin = new MWArray[] { new MWNumericArray(asx) };//equalData为拉直的光谱矩阵
                    argout = new MWArray[1];//argout对为输出
                    try
                    {
                        gmc.MMS(1, ref argout, argin);
                        result = (MWNumericArray)argout[0];
                        return (double[,])result.ToArray();
                    }
                    catch (Exception e)
                    {
                        lasterr = "调用算法MMS出错：" + e.Message.ToString();
                        break;
                    }
            }
            // An unrecognised method name, including null or an empty string, also reaches this
            // line, but lasterr stays empty, so the caller cannot tell it apart from success by
            // the message alone.
            return null;
        }
    }
}
