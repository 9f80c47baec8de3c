// 示例：载入MAT文件，调入其中的模型，对其中的光谱矩阵预测，逐行输出预测结果
// 用法：dotnet run --project example -- example/sample.mat pls X
using System;
using System.Collections.Generic;
using System.Linq;
using Malgo;
using MathWorks.MATLAB.NET.Arrays;

namespace MalgoExample
{
    class Program
    {
        static int Main(string[] args)
        {
            // g_ms must be created before the first cMalgo call, because matdata_load fills it and
            // the spectra are then read from it by the name in args[2].
            cMalgo.g_ms = new Dictionary<string, MWArray>();
            cMalgo m = new cMalgo();
            double[,] ypred = null;
            // Each || stops at the first step that returns 0, so a later step runs only after
            // every earlier one succeeded; geterr then gives that step's message and the exit code
            // is 1.
            if (m.malgoinit() == 0 || m.matdata_load(args[0]) == 0 || m.model_load(args[1]) == 0
                || m.redict_data((double[,])cMalgo.g_ms[args[2]].ToArray(), ref ypred) == 0)
            {
                Console.WriteLine(m.geterr());
                return 1;
            }
            // Prints one line per input spectrum, with its predicted columns separated by spaces.
            for (int i = 0; i < ypred.GetLength(0); i++)
                Console.WriteLine(string.Join(" ", Enumerable.Range(0, ypred.GetLength(1)).Select(j => ypred[i, j])));
            return 0;
        }
    }
}
