using System;
using System.IO;

namespace BRADEDEX.WinUSB.Example
{
    /// <summary>
    /// Opens the M1 at the device path given as argument and uses the file calls of USBCommander.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: BRADEDEXWinUSB.Example.exe <device path>");
                return 1;
            }

            USBCommander commander = USBCommander.CreateUSBCommander(args[0]);
            if (commander == null)
            {
                Console.WriteLine("Could not open " + args[0]);
                return 1;
            }

            string localFile = Path.Combine(Path.GetTempPath(), "example.txt");
            File.WriteAllText(localFile, "Written by the example.");

            Console.WriteLine("Set_Transfer_Length(512): " + commander.Set_Transfer_Length(512));
            Console.WriteLine("Read_Directory: " + String.Join(", ", commander.Read_Directory()));
            Console.WriteLine("Write_File(example.txt): " + commander.Write_File(localFile, "example.txt"));
            Console.WriteLine("Get_File_Info(example.txt): " + commander.Get_File_Info("example.txt") + " bytes");
            Console.WriteLine("Read_File_Binary(example.txt): " + commander.Read_File_Binary("example.txt").Length + " bytes");
            Console.WriteLine("Read_File(example.txt): " + commander.Read_File("example.txt", localFile + ".copy") + ", " + File.ReadAllText(localFile + ".copy"));
            Console.WriteLine("Delete_File(example.txt): " + commander.Delete_File("example.txt"));
            Console.WriteLine("Read_File_String(System.txt):");
            Console.WriteLine(commander.Read_File_String("System.txt"));
            return 0;
        }
    }
}
