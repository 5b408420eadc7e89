/*
 * Counts the boards with Mid_SN_Get_Connect_Num, sizes a serial array to that count, fills it with
 * Mid_SN_Get and prints each index with its serial. The loop runs on the count alone, whatever
 * status Mid_SN_Get returned.
 */
using System;
using Config;
using Middle_SERIAL_NUM;

namespace Example
{
    /// <summary>
    /// Counts the FT232H boards and prints their serials.
    /// </summary>
    internal class Program
    {
        private static void Main()
        {
            Mid_SERIAL_NUM serialNum = new Mid_SERIAL_NUM();
            uint numDevices = 0;
            FT_STATUS status = serialNum.Mid_SN_Get_Connect_Num(ref numDevices);
            Console.WriteLine("Mid_SN_Get_Connect_Num: " + status + ", " + numDevices + " board(s)");

            string[] serials = new string[numDevices];
            status = serialNum.Mid_SN_Get(numDevices, ref serials);
            Console.WriteLine("Mid_SN_Get: " + status);
            for (int i = 0; i < numDevices; i++)
            {
                Console.WriteLine(i + ": " + serials[i]);
            }
        }
    }
}
