/*
 * Reads how many boards are on the bus through Mid_SERIAL_NUM, sizes a serial array to that count,
 * fills it with Mid_SN_Get and prints each index with its serial. With exactly two arguments, it
 * passes the chosen index and the serial read at that index to Mid_PMT_VOLTAGE.Mid_Vcont_Write.
 */
using System;
using Config;
using Middle_PMT_VOLTAGE;
using Middle_SERIAL_NUM;

namespace Example
{
    /// <summary>
    /// Counts the FT232H boards and prints their serials; given a board index and a voltage, it
    /// then sets that board's PMT Vcont.
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            Mid_SERIAL_NUM serialNum = new Mid_SERIAL_NUM();
            uint numDevices = 0;
            FT_STATUS status = serialNum.Mid_SN_Get_Connect_Num(ref numDevices);
            Console.WriteLine("Mid_SN_Get_Connect_Num: " + status + ", " + numDevices + " board(s)");

            // Sized from the count just read, so each counted board gets one slot.
            string[] serials = new string[numDevices];
            status = serialNum.Mid_SN_Get(numDevices, ref serials);
            Console.WriteLine("Mid_SN_Get: " + status);
            for (int i = 0; i < numDevices; i++)
            {
                Console.WriteLine(i + ": " + serials[i]);
            }

            if (args.Length == 2)
            {
                // uint.Parse and ushort.Parse throw on text that is not a number in range. An
                // index at or past numDevices makes serials[index] throw before any write is
                // tried.
                uint index = uint.Parse(args[0]);
                ushort voltage = ushort.Parse(args[1]);
                Mid_PMT_VOLTAGE pmtVoltage = new Mid_PMT_VOLTAGE();
                status = pmtVoltage.Mid_Vcont_Write(index, ref serials[index], ref voltage);
                Console.WriteLine("Mid_Vcont_Write: " + status);
            }
        }
    }
}
