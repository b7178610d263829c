/*
 * Serves channel readings from ReceiveText.txt in the application's base directory, one matching
 * line per Read. For each block, Read remembers which matching line it returned last, takes the
 * next one, and wraps back to the first when the file has no more. getInfo turns that line into
 * numbers, and Read copies the requested slice into buff. Open and Write both clear the counts, so
 * the next Read starts again from each block's first line. Close does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zenrolor.Equip.Display.Text.Default
{
    public class Equip : Zenrolor.Equips.BaseEquip
    {
        public override bool Open()
        {
            lock (this)
            {
                blockReadCount = new Dictionary<string, int>();
                return true;
            }
        }

        #region 变量
        /// <summary>
        /// 区块读取计数表（记载每块区域的读取次数）
        /// </summary>
        Dictionary<string, int> blockReadCount = new Dictionary<string, int>();
        #endregion
        /// <summary>
        /// 读取文本文件中给定字符串并将其值进行类型转换
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private object[] getInfo(string str)
        {
            // Text before the first @ and from the first / on is removed, but only when that
            // character is past position 0. The first ':' field is the block name and is dropped;
            // the rest are parsed as invariant-culture doubles. For example, "x@A:1.5:2/t" becomes
            // "A:1.5:2", giving [1.5, 2.0], and any non-number throws FormatException.
            string str_dis = str;

            //提取出通道名称（string）
            if (str.IndexOf("@") > 0)
                str_dis = str.Substring(str.IndexOf("@") + 1);
            if (str_dis.IndexOf("/") > 0)
                str_dis = str_dis.Substring(0, str_dis.IndexOf("/"));


            //通道名称此时已提取完毕，此时提取出数据部分
            string[] allvalue = str_dis.Split(':');
            object[] resultvalue = new object[allvalue.Length - 1];
            for (int i = 1; i < allvalue.Length; i++)
            {
                resultvalue[i - 1] = Double.Parse(allvalue[i], System.Globalization.CultureInfo.InvariantCulture);

            }
            return resultvalue;
        }
        public override bool Read(string block, int start, int len, out object[] buff)
        {
            lock (this)
            {
                bool success = false;
                buff = new object[len];

                //首先判断是否已经读取过此区域，若读取过，则在计数表中读取计数，并移除该技术的INFO
                int count = 0;
                // The old entry is removed so the new count can be added with Add below without a
                // duplicate-key error.
                if (blockReadCount.TryGetValue(block, out count))
                {
                    blockReadCount.Remove(block);
                }

                //获取string
                string str_return = string.Empty;

                for (int j = 0; j < 2; j++)
                {
                    count++;

                    //获取一行string
                    StreamReader sr = new StreamReader(AppDomain.CurrentDomain.BaseDirectory + "ReceiveText.txt");
                    string str_line = string.Empty;
                    int readLines = 0;
                    // Scanning stops at end of file or at the first empty or whitespace-only line,
                    // so lines after a blank line are never read.
                    while (!string.IsNullOrWhiteSpace(str_line = sr.ReadLine()))
                    {
                        // With no @, IndexOf returns -1 and the whole line is used; a line with no
                        // ':' after that makes Substring throw ArgumentOutOfRangeException.
                        string outstr2 = str_line.Substring(str_line.IndexOf("@") + 1);
                        string block2 = outstr2.Substring(0, outstr2.IndexOf(":"));
                        if (block2 == block)
                        {
                            readLines++;
                        }
                        if (count == readLines)
                        {
                            //提取需要长度
                            str_return = str_line;

                            success = true;
                            break;
                        }

                    }
                    sr.Close();
                    if (success)
                    {
                        break;
                    }
                    count = 0;
                }

                //更新区域读取计数
                blockReadCount.Add(block, count);

                //数据进行类型转换
                if (success)
                {
                    //转换数据类型
                    object[] returnValue = getInfo(str_return);

                    //返回
                    if (returnValue.Length >= len + start)
                    {
                        for (int i = 0; i < len; i++)
                        {
                            buff[i] = returnValue[start + i];
                        }
                    }
                }

                return success;
            }
        }
        public override bool Write(int block, int start, object[] buff)
        {
            lock (this)
            {
                // Write ignores its arguments; through Open it only clears the per-block read
                // counts.
                if (!this.Open())
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }


        public override void Close()
        {
            lock (this)
            {
            }
        }
    }
}
