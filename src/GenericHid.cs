/*
 * Runs either a window or a one-shot command-line operation against a USB device through a single
 * shared CMLProgrammer. With no arguments it opens frmMain. Otherwise the first argument picks
 * Load, Program, Verify or Read, and the second names the file. Each run writes a header and
 * results to the result file, adds a separator line to the log file and closes both. It then
 * appends the whole result file onto the end of the log file.
 */
using System;
using System.Collections.Generic;
using System.IO;


namespace GenericHid
{
    public class GenericHid
    {
        #region Variables/Structures

        /// <summary>
        /// Set only when the program starts without arguments, so it stays null in command-line
        /// runs.
        /// </summary>
        internal static frmMain FrmMy;
        /// <summary>
        /// Created by the static initializer and shared by the window and every command-line
        /// branch, so all result output goes through its cMLCommander files.
        /// </summary>
        internal static CMLProgrammer cMLProgrammer = new CMLProgrammer();

        /// <summary>
        /// Written into the result file header of each command-line run.
        /// </summary>
        internal static string AppVersion = "1.32.1";

        /// <summary>
        /// The supported device, with the layout used until the device reports its own. Both the
        /// window and the command line use it.
        /// </summary>
        internal static Device[] DeviceList = new Device[] {
            new Device { VendorID = 0x1209, ProductID = 0x0001,
                         DefaultBlockSize = 128, DefaultDataStartAddress = 512, DefaultDataSize = 2560 }
        };

        #endregion

        #region Functions

        /// <summary>
        /// Appends input[1] through the last element to name, with single spaces between them, and
        /// skips input[0]; for example, {"/L","my","file.bin"} with name "" gives "my file.bin".
        /// With one element, input[0] itself is appended, and an empty array throws on the final
        /// index.
        /// </summary>
        public static string ReadInputs(string[] input, string name)
        {

            for (int count = 1; count < input.Length - 1; count++)
            {
                name = name + input[count] + " ";
            }
            name = name + input[(input.Length - 1)];

            return name;
        }
        /// <summary>
        /// Writes the success block: ReturnValueArray[0] as the code, the loaded checksum in hex,
        /// and the loaded and verify sizes.
        /// </summary>
        public static void SuccessfulResults()
        {
            cMLProgrammer.cMLCommander.ResultFile.WriteLine("ReturnValue: " + cMLProgrammer.ReturnValueArray[0] + " (Successful)");
            cMLProgrammer.cMLCommander.ResultFile.WriteLine("LoadedBufferChecksum: 0x" + cMLProgrammer.LoadedChecksum.ToString("X"));
            cMLProgrammer.cMLCommander.ResultFile.WriteLine("LoadedBufferSize: " + cMLProgrammer.LoadedDataSize.ToString());
            cMLProgrammer.cMLCommander.ResultFile.WriteLine("VerifyBufferSize: " + cMLProgrammer.VerifyDataSize.ToString());
        }

        #endregion


        #region MAIN FUNCTION

        [STAThread]
        public static void Main(string[] args)
        {

            // Any argument at all selects command-line mode, even one that is not a recognized
            // switch.
            if (args.Length == 0)
            {
                FrmMy = new frmMain();
                System.Windows.Forms.Application.Run(FrmMy);
            }
            else
            {
                string tempName = "";

                // Only args[1] is used as the file name, and any later arguments are ignored.
                if (args.Length > 1)//Get File Name if Parameter exists
                {
                    tempName = args[1];
                }

                // This header is written before the switch is checked, so an unrecognized switch
                // leaves a result file with only the version and time.
                cMLProgrammer.cMLCommander.ResultFile.WriteLine("CMLProgrammerVersion: " + AppVersion);
                cMLProgrammer.cMLCommander.ResultFile.WriteLine("DateTime: " + DateTime.Now);

                if ((args[0] == "/L") || (args[0] == "/l"))
                {
                    cMLProgrammer.cMLCommander.ResultFile.WriteLine("Operation: Load");
                    if (args.Length > 1) //If parameter exists
                    {
                        // Each step runs only if the one before returned true, and on failure this
                        // method writes nothing more.
                        if (cMLProgrammer.Load(tempName))
                        {
                            SuccessfulResults();
                        }
                    }
                    else
                        cMLProgrammer.cMLCommander.ResultFile.WriteLine("ReturnValue: " + cMLProgrammer.ReturnValueArray[5] + " (File name is missing)");
                }
                else if ((args[0] == "/P") || (args[0] == "/p"))
                {
                    cMLProgrammer.cMLCommander.ResultFile.WriteLine("Operation: Program and Verify");
                    if (args.Length > 1) //If parameter exists
                    {
                        if (cMLProgrammer.Load(tempName))
                        {
                            if (cMLProgrammer.Program())
                            {
                                SuccessfulResults();
                            }
                        }
                    }
                    else
                        cMLProgrammer.cMLCommander.ResultFile.WriteLine("ReturnValue: " + cMLProgrammer.ReturnValueArray[5] + " (File name is missing)");
                    
                }
                else if ((args[0] == "/V") || (args[0] == "/v"))
                {
                    cMLProgrammer.cMLCommander.ResultFile.WriteLine("Operation: Verify");
                    if (args.Length > 1) //If parameter exists
                    {
                        if (cMLProgrammer.Load(tempName))
                        {
                            if (cMLProgrammer.Verify())
                            {
                                SuccessfulResults();
                            }
                        }
                    }
                    else
                        cMLProgrammer.cMLCommander.ResultFile.WriteLine("ReturnValue: " + cMLProgrammer.ReturnValueArray[5] + " (File name is missing)");
                
                }
                else if ((args[0] == "/R") || (args[0] == "/r"))
                {
                    cMLProgrammer.cMLCommander.ResultFile.WriteLine("Operation: Read");
                    if (args.Length > 1) //If parameter exists
                    {
                        // Unlike the other operations, this reads from the device first and saves
                        // to the named file afterwards.
                        if (cMLProgrammer.Read())
                        {
                            if (cMLProgrammer.Save(tempName))
                                SuccessfulResults();
                        }
                    }
                    else
                        cMLProgrammer.cMLCommander.ResultFile.WriteLine("ReturnValue: " + cMLProgrammer.ReturnValueArray[5] + " (File name is missing)");
                }

                // The result file is closed here before it is reopened for reading below, so the
                // copy sees everything written to it.
                cMLProgrammer.cMLCommander.ResultFile.Close();

                cMLProgrammer.cMLCommander.ResultLogFile.WriteLine("--------------------------------------------------------------------------------------------");
                cMLProgrammer.cMLCommander.ResultLogFile.Close();

                // Appends the finished result file onto the end of the log file, after the
                // separator line, so the log builds up a record of each run.
                Stream s1 = File.OpenRead(CMLCommander.conResultFileName);
                Stream s2 = new FileStream(CMLCommander.conResultLogFileName, FileMode.Append, FileAccess.Write, FileShare.None);

                s1.CopyTo(s2);
                s1.Close();
                s2.Close();
            }
        }
        #endregion
    }
}
