// 替代件：代替MathWorks.MATLAB.NET.Arrays（MATLAB Runtime的MWArray程序集，此处无法获得），
// 只含cMalgo与stubs/Malgo.cs用到的成员；数值一律存为double[,]
using System;
using System.Collections.Generic;

namespace MathWorks.MATLAB.NET.Utility { }

namespace MathWorks.MATLAB.NET.Arrays
{
    public class MWArray
    {
        public virtual bool IsNumericArray => false;
        public virtual Array ToArray() => null;
        public static implicit operator MWArray(string s) => new MWCharArray(s);
    }

    public class MWNumericArray : MWArray
    {
        private readonly double[,] data;
        /// <summary>
        /// The cast to double[,] makes any other element type or rank throw here, whereas MATLAB's
        /// MWNumericArray accepts other numeric arrays.
        /// </summary>
        public MWNumericArray(Array a) { data = (double[,])a; }//a为null时不抛出，由算法调用报错
        public MWNumericArray(double v) { data = new double[,] { { v } }; }
        public override bool IsNumericArray => true;
        public override Array ToArray() => data;
        public static implicit operator MWNumericArray(Array a) => new MWNumericArray(a);
    }

    public class MWCharArray : MWArray
    {
        private readonly string text;
        public MWCharArray(string s) { text = s; }
        public override string ToString() => text;
    }

    //1x1结构体：字段名到值，按文件中的顺序
    public class MWStructArray : MWArray
    {
        public readonly OrderedDictionary<string, MWArray> Fields = new OrderedDictionary<string, MWArray>();
    }
}
