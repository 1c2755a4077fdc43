/*
 * Parses a device's system-information text of "Key: value" lines into public string fields.
 * LoadFromString splits the text on CRLF and hands the lines to ProcessSystemData, which matches
 * each key exactly and ignores unknown keys.
 */
using System;
using System.Net.Sockets; 
using System.Windows.Forms;
using Microsoft.Win32;

namespace BRADEDEX.M1
{
    class SystemData
    {
        public string  Type;
        public string  Serialnumber; 
        public string  Hardwareversion;
        public string  Bootversion;
        public string  Softwareversion; 
        public string  Testversion; 
        public string  Country; 
        public string  CoProcessorVersion; 
        public string  RCTCCalib; 
        
        public SystemData()
        {
        }

        public bool LoadFromString(string Content)
        {
            // Only CRLF separates lines, so LF-only text is treated as a single line.
            string[] Lines = Content.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            return ProcessSystemData(Lines);
        }

        private bool ProcessSystemData(string[] lines)
        {
            for (int i = 0; i < lines.Length; ++i)
            { 
                // The key is the text before the first colon, padding included, so keys compare as
                // nine characters such as "Type     ". A value that contains a colon keeps only
                // the part before that colon.
                var tokens = lines[i].Split(':');

                switch (tokens[0])
                {
                    case "Type     ": 
                        Type=tokens[1].Trim();   
                        break;
                    case "Serialnr.":
                        Serialnumber = tokens[1].Trim();  
                        break;
                    case "Hardware ":
                        Hardwareversion = tokens[1].Trim(); 
                        // Inserts a dot after the second character, so "0123" becomes "01.23". A
                        // value of one character makes Insert throw.
                        Hardwareversion = Hardwareversion.Insert(2,".");   
                        break;
                    case "Bootvers.":
                        Bootversion = tokens[1].Trim();  
                        break;
                    case "Software ":
                        Softwareversion = tokens[1].Trim();  
                        Softwareversion = Softwareversion.Insert(2,".");   
                        break;
                    case "Testvers.":
                        // Unlike the other fields, the test version keeps its surrounding
                        // whitespace.
                        Testversion = tokens[1];  
                        break;
                    case "Country  ":
                        Country = tokens[1].Trim() ;
                        break;
                    case "CoPr.    ":
                        CoProcessorVersion = tokens[1].Trim(); 
                        break;
                    case "RCT-Calib":
                        RCTCCalib = tokens[1].Trim();  
                        break;
                }
            }
  
            // Always returns true; a field whose key is absent stays null.
            return true;
        }

    }
}
