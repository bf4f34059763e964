/*
 * Runs a batch of simulation tests against the application in `mApp` and writes their results.
 * `Main` turns command-line switches into the shared `mOptions` table and picks a target: one
 * project file, a folder searched recursively for "*.epf" projects, or a folder named by a
 * machine-level environment variable. Each project found goes to `Launch`. `DoSimulation`
 * configures and starts a run, `AnalyzeResults` exports the chosen images, comparisons, reports
 * and logs, and the ".ref" methods store or check report baselines. All these methods read the
 * static `mApp`, which starts as null, so it must be assigned and have an active project before
 * any of them run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Threading;
using EurekaLauncher;
using Eureka;


namespace OpenProject
{
    /// <summary>
    /// One collected log entry, filled by `OnLogMessage` from the application's `Message` and kept
    /// in `mLogs`.
    /// </summary>
    public class SimulationLogMessage
    {
        public string Message;
        public int Code;
        public int Type;
        public string File;
        public int Line;

        /// <summary>
        /// Starts the numeric fields at zero and the strings as empty, so an entry whose fields are
        /// never copied still has no null text.
        /// </summary>
        public SimulationLogMessage()
        {
            Code = 0;
            Type = 0;
            Line = 0;
            Message = string.Empty;
            File = string.Empty;
        }
    }

    internal partial class Program
    {
        /// <summary>
        /// Holds the switch name without its '-' or '/' prefix as the key and the text after '=' as
        /// the value, or "true" for a bare switch. Every other method reads its settings from here.
        /// </summary>
        public static Dictionary<string, string> mOptions = new Dictionary<string, string>();

        /// <summary>
        /// Set by the "tlimg" switch and read by `OnChannel1ToolChanged` to decide whether a tool
        /// snapshot is written.
        /// </summary>
        private static bool mToolSnapshot = false;

        /// <summary>
        /// Starts as true, so `OnLogMessage` echoes each message to the console.
        /// </summary>
        private static bool mPrintAllMessages = true;

        public static bool mIsSimRun = false;
        public static System.Timers.Timer mTimer = new System.Timers.Timer();
        /// <summary>
        /// Filled by `OnLogMessage` in arrival order and printed by `PrintLogMessage`.
        /// </summary>
        public static List<SimulationLogMessage> mLogs = new List<SimulationLogMessage>();

        public static Application mApp = null;

        /// <summary>
        /// Gets the active project and the recorder, applies the run settings, then starts the
        /// simulation. `Start` comes last, after every setting has been applied.
        /// </summary>
        private static void DoSimulation()
        {
            Project project = Program.mApp.ActiveProject();
            SimRecorder recorder = Program.mApp.Simulation.Recorder;

            // The recorder is turned on only when the "evdf" or "evpf" option equals exactly
            // "true". For example, "-evdf" or "-evdf=true" enables it, but "-evdf=1" leaves it
            // off.
            recorder.Enabled = false;
            string val;
            if (!recorder.Enabled && mOptions.TryGetValue("evdf", out val) && val == "true")
            {
                recorder.Enabled = true;
            }
            if (!recorder.Enabled && mOptions.TryGetValue("evpf", out val) && val == "true")
            {
                recorder.Enabled = true;
            }
 

            project.CollisionDetection = true;
            // Calls SetErrorConfig with 0 for each type from 0 to 6, which is seven calls.
            for (int type = 0; type <= 6; type++)
                project.SetErrorConfig(type, 0);

            IEurekaSimulationDisp mySim = (IEurekaSimulationDisp)Program.mApp.Simulation;

            Program.mApp.Options.OptionalStop = false;
            Program.mApp.Options.EndSimulationMessage = false;
            Program.mApp.Options.WarnMsgOnSimStop = false;
            Program.mApp.Options.DisableMessageBoxes = true;
            Program.mApp.Options.MaterialRemovalUpdateMode = 1;
            mySim.Speed = 100;
            Console.WriteLine("Simulation started...");
            mySim.Start(1, false, 168);
        }

        /// <summary>
        /// Reads both files as arrays of lines and compares them line by line with ordinal string
        /// equality. `ReadAllLines` splits on CR, LF or CRLF, so files that differ only in line
        /// endings still match. A missing file makes `ReadAllLines` throw to the caller.
        /// </summary>
        private static bool CompareFiles(string path1, string path2)
        {
            string[] lines1 = System.IO.File.ReadAllLines(path1);
            string[] lines2 = System.IO.File.ReadAllLines(path2);

            // Files with different line counts are unequal, so the loop below only runs over
            // arrays of the same length.
            if (lines1.Length != lines2.Length) return false;

            int count = lines1.Length;

            if (lines2.Length < count) count = lines2.Length;

            for (int i=0; i<count; i++)
            {
                if (lines1[i]!=lines2[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Checks every report file of every controller against the file of the same name with
        /// ".ref" appended. Returns false when the project has no controllers or when any report
        /// differs from its reference. It returns true when every report that has a reference
        /// matches, which includes the case where no reference exists at all.
        /// </summary>
        private static bool CheckControllerReports()
        {
            Project project = Program.mApp.ActiveProject();
            if (project.GetControllerCount() == 0) return false;
            bool result = true;
            for(int i = 0; i< project.GetControllerCount(); i++)
            {
                Controller controller = project.GetControllerByIndex(i);
                if (project.GetControllerCount() == 0) return false;

                object[] allFiles = controller.GetReportFiles();
                string[] fileArray = new string[allFiles.Length];
                for(int j=0;j< allFiles.Length;j++)
                {
                    fileArray[j] = allFiles[j].ToString();
                    // A report with no matching ".ref" file only produces a message. It is not
                    // counted as a failure; a mismatch is, and makes the method return false.
                    if (!File.Exists(fileArray[j] + ".ref"))
                    {
                        Console.WriteLine("No reference file for xml report " + fileArray[j]);
                    }
                    else if (!CompareFiles(fileArray[j],fileArray[j]+".ref"))
                    {
                        Console.WriteLine("ERROR: XML report mismatching!");
                        result = false;
                    }
                    else
                    {
                        Console.WriteLine("XML report compared successfully! "+fileArray[j]);
                    }
                }
            }
            return result;

        }
        /// <summary>
        /// Writes a new baseline for each controller's report files by copying each one to its name
        /// plus ".ref". These are the files `CheckControllerReports` compares against. Returns
        /// false only when there are no controllers; a failing copy throws out of this method.
        /// </summary>
        private static bool GenerateRef()
        {
            Project project = Program.mApp.ActiveProject();
            if (project.GetControllerCount() == 0) return false;
            for (int i = 0; i < project.GetControllerCount(); i++)
            {
                Controller controller = project.GetControllerByIndex(i);
                if (project.GetControllerCount() == 0) return false;

                object[] allFiles = controller.GetReportFiles();
                string[] fileArray = new string[allFiles.Length];
                for (int j = 0; j < allFiles.Length; j++)
                {
                    fileArray[j] = allFiles[j].ToString();
                    string refFile = fileArray[j] + ".ref";
                    // An existing ".ref" file is overwritten, so the references can be regenerated.
                    File.Copy(fileArray[j], refFile, true);
                    Console.WriteLine("Generated reference file for xml report " + refFile);
                }
            }
            return true;

        }

        /// <summary>
        /// Each flag switches one output on. Every output file name is made by string concatenation
        /// with `ProjectDirectory`, so that path must end with a separator for the files to land
        /// inside the folder. With no controllers the method returns at once and writes nothing,
        /// not even the log file.
        /// </summary>
        private static void AnalyzeResults(bool saveWpPng,bool compareStock,bool compareFin,bool saveReportHtml,bool saveReportExcel,bool saveEvdf,bool saveEvpf)
        {
            Project project = Program.mApp.ActiveProject();
            string prjRelPath = project.ProjectDirectory;
            if (project.GetControllerCount() == 0) return;
            // Reads the first workpiece of the first controller's machine. Only the first
            // controller's workpiece is analysed, even when there are several controllers.
            TreeNode workpiece = project.GetControllerByIndex(0).Machine.GetWorkpieceByIndex(0);
            Console.WriteLine("Simulation results:");
            Console.WriteLine("Error count: " + project.ErrorCount);
            Console.WriteLine("Warning count: " + project.WarningCount);
            if (saveWpPng)
            {
                // Writes six PNG images of the workpiece, 400 by 300 pixels, for view indexes 0 to
                // 5, each under its own fixed name.
                project.GetView().NodeSnapShot(workpiece, 0, true, prjRelPath+"snapshot_xy.png", 400, 300, "png");
                project.GetView().NodeSnapShot(workpiece, 1, true, prjRelPath + "snapshot_zx.png", 400, 300, "png");
                project.GetView().NodeSnapShot(workpiece, 2, true, prjRelPath + "snapshot_xz.png", 400, 300, "png");
                project.GetView().NodeSnapShot(workpiece, 3, true, prjRelPath + "snapshot_x_yneg.png", 400, 300, "png");
                project.GetView().NodeSnapShot(workpiece, 4, true, prjRelPath + "snapshot_yz.png", 400, 300, "png");
                project.GetView().NodeSnapShot(workpiece, 5, true, prjRelPath + "snapshot_y_zneg.png", 400, 300, "png");
            }

            if (compareFin | compareStock)
            {
                Console.WriteLine("Comparing stock and design model..");
                MachinedStockVsDesignModelComparison comparison = Program.mApp.MachinedStockVsDesignModelComparison;
                string tolVal;
                double tol = 0.2;
                double tmp;
                // The tolerance defaults to 0.2 and is replaced only when "cmptol" parses as a
                // double. For example, "-cmptol=0.1" gives 0.1, while "-cmptol=abc" keeps 0.2. The
                // levels are created with half the tolerance, which is 0.1 for the default.
                if (mOptions.TryGetValue("cmptol", out tolVal) && double.TryParse(tolVal, out tmp)) tol = tmp;
                comparison.CreateLevels(3, 3, tol / 2);
                double exceedOffset = 0.001;
                double gaugeOffset = 100;
                Shape DesignModelShape = null;
                Shape StockShape = null;
                // Goes through the workpiece's shapes, taking each stock shape as the stock and
                // any other shape as the design model, and stops once both are set. A later shape
                // of the same kind replaces an earlier one. For example, shapes [stock A, stock B,
                // design C] give stock B and design C.
                for (int i = 0; i < workpiece.Shapes.Count; i++)
                {
                    Shape shape = (Shape)workpiece.Shapes.Item(i);
                    if (shape.IsStock())
                    {
                        StockShape = shape;
                    }
                    else
                    {
                        DesignModelShape = shape;
                    }
                    if (DesignModelShape!=null && StockShape!=null)
                    {
                        break;
                    }
                }

                bool canCompare = true;
                if (DesignModelShape == null)
                {
                    Console.WriteLine("Missing design shape for comparison");
                    canCompare = false;
                }
                else
                {
                    Console.WriteLine("Disegn shape for comparison:"+DesignModelShape.Name);
                }
                if (StockShape == null)
                {
                    canCompare = false;
                    Console.WriteLine("Missing stock shape for comparison");
                }
                else
                {
                    Console.WriteLine("Stock shape for comparison:" + StockShape.Name);
                }
                // The same band limits are used for both comparisons. The excess band runs from
                // tol + 0.001 up to 100, which is 0.201 to 100 at the default tolerance. The gauge
                // band mirrors it, from -100 up to -0.201. A band's file is exported only when
                // `CheckLevels` reports a nonzero result for it.
                if (canCompare && compareFin && comparison.CompareColoringDesignModel(DesignModelShape, StockShape))
                {
                    Console.WriteLine("Comparing with design method..");
                    string exceedFileName = prjRelPath+"exceeding_on_designmodel.stl";
                    string gaugesFileName = prjRelPath + "gauges_on_designmodel.stl";
                    if (comparison.CheckLevels(tol + exceedOffset, gaugeOffset) != 0)
                    {
                        if (comparison.ExportLevels(tol + exceedOffset, gaugeOffset,exceedFileName))
                        {
                            Console.WriteLine("Exceeding saved onto file " + exceedFileName);
                        }
                    }
                    else
                    {
                        Console.WriteLine("No excess found");
                    }
                    if (comparison.CheckLevels(-gaugeOffset, -(tol+exceedOffset)) != 0)
                    {
                        if (comparison.ExportLevels(-gaugeOffset, -(tol + exceedOffset),gaugesFileName))
                        {
                            Console.WriteLine("Gauges saved onto file " + gaugesFileName);
                        }
                    }
                    else
                    {
                        Console.WriteLine("No gauges found");
                    }
                    // `Exit` is reached only when `CompareColoringDesignModel` succeeded. When it
                    // fails, nothing is printed and the stock comparison below still runs.
                    comparison.Exit();
                }
                // Uses the same shapes and bands as the design comparison but writes to the
                // "_onstock" file names. Unlike the design branch, it also prints a message when
                // an export fails.
                if (canCompare && compareStock)
                {
                    Console.WriteLine("Comparing with stock method..");
                    if (comparison.CompareColoringStock(DesignModelShape, StockShape))
                    {
                        string exceedFileName = prjRelPath + "exceeding_onstock.stl";
                        string gaugesFileName = prjRelPath + "gauges_onstock.stl";
                        if (comparison.CheckLevels(tol + exceedOffset, gaugeOffset) != 0)
                        {
                            if (comparison.ExportLevels(tol + exceedOffset, gaugeOffset, exceedFileName))
                            {
                                Console.WriteLine("Exceeding saved onto file " + exceedFileName);
                            }
                            else
                            {
                                Console.WriteLine("Error saving file "+exceedFileName);
                            }
                        }
                        else
                        {
                            Console.WriteLine("No excess found");
                        }
                        if (comparison.CheckLevels(-gaugeOffset, -(tol + exceedOffset)) != 0)
                        {
                            if (comparison.ExportLevels(-gaugeOffset, -(tol + exceedOffset), gaugesFileName))
                            {
                                Console.WriteLine("Gauges saved onto file " + gaugesFileName);
                            }
                            else
                            {
                                Console.WriteLine("Error saving file " + gaugesFileName);
                            }
                        }
                        else
                        {
                            Console.WriteLine("No gauges found");
                        }
                        comparison.Exit();
                    }

                }
            }

            if (saveReportExcel)
            {
                // `ExportReport` returns the name it saved to, and that returned name is what gets
                // printed.
                string res = project.ExportReport("_ExcelReport", prjRelPath, "ExcelReport");
                Console.WriteLine("Excel report file saved onto file " + res);
            }
            if (saveReportHtml)
            {
                string res = project.ExportReport("_HtmlReport", prjRelPath, "HtmlReport");
                Console.WriteLine("Htm report file saved onto file " + res);
            }

            if (saveEvdf)
            {
                string fileName = prjRelPath + "simreview.evdf";
                // The "evdf" and "evpf" outputs both go through `Recorder.Save`; only the file
                // extension differs. The recorder was enabled in `DoSimulation` only when either
                // option was "true".
                Program.mApp.Simulation.Recorder.Save(fileName);
                Console.WriteLine("Evdf file saved onto file: " + fileName);
            }

            if (saveEvpf)
            {
                string fileName = prjRelPath + "simreview.evpf";
                Program.mApp.Simulation.Recorder.Save(fileName);
                Console.WriteLine("Evpf file saved onto file: " + fileName);
            }
            // The logs are written on every call that gets past the controller check, whatever the
            // flags are.
            string valFile = prjRelPath + "logs.txt";
            project.SaveLogs(valFile);
            Console.WriteLine("Log file saved onto file: " + valFile);
            

        }
         

        /// <summary>
        /// Sends every ".epf" file under the folder and its subfolders to `Launch`, one after
        /// another. The whole loop sits inside one try block, so an exception from the enumeration
        /// or from any `Launch` call ends the remaining projects. Only its message is printed.
        /// </summary>
        private static void SimFolder(string path)
        {
            Console.WriteLine("Starting comparing folder: " + path);
            try
            {
                IEnumerable<string> fileEntries = Directory.EnumerateFiles(path, "*.epf", System.IO.SearchOption.AllDirectories);
                foreach (string file in fileEntries)
                {
                    Console.WriteLine("Testing project " + file);
                    Program.Launch(file);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }


        /// <summary>
        /// Parses every argument first and only then starts testing, so switches apply wherever
        /// they appear on the command line. Any exception, including one from `SimFolder` or
        /// `Launch`, ends the program after printing its message.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                string tpath = "";
                foreach (string cl in args)
                {

                    // An argument starting with '-' or '/' is a switch; any other argument is the
                    // target path, and the last such argument wins. An empty argument makes
                    // `cl[0]` throw, which ends up in the outer catch. A lone "-" or "/" is
                    // ignored.
                    if (cl[0] == '-' || cl[0] == '/')
                    {
                        if (cl.Length > 1)
                        {
                            string par = cl.Substring(1);
                            // Splits at the first '=' only. For example, "-cmptol=0.1" gives key
                            // "cmptol" and value "0.1", "-a=b=c" gives key "a" and value "b=c",
                            // and "/wpimg" gives key "wpimg" and value "true".
                            int ndx = par.IndexOf("=");
                            string val = "true";
                            string key = par;
                            if (ndx >= 0)
                            {
                                key = par.Substring(0, ndx);
                                val = par.Substring(ndx + 1);
                            }
                            if (key == "wpimg")
                            {
                                mOptions["wpimg"] = val;
                            }
                            else if (key == "cmpdesign")
                            {
                                mOptions["cmpdesign"] = val;
                            }
                            else if (key == "cmpstock")
                            {
                                mOptions["cmpstock"] = val;
                            }
                            else if (key == "rptexcel")
                            {
                                mOptions["rptexcel"] = val;
                            }
                            else if (key == "rpthtml")
                            {
                                mOptions["rpthtml"] = val;
                            }
                            else if (key == "evdf")
                            {
                                mOptions["evdf"] = val;
                            }
                            else if (key == "ref")
                            {
                                mOptions["ref"] = val;
                            }
                            else if (key == "lang")
                            {
                                mOptions["lang"] = val;
                            }
                            else if (key == "pam")
                            {
                                mPrintAllMessages = true;
                                mOptions["pam"] = val;
                            }
                            else if (key == "tlimg")
                            {
                                mToolSnapshot = true;
                                mOptions["tlimg"] = val;
                            }
                            else
                            {
                                // Any switch not named above is stored the same way, so keys such
                                // as "evpf" and "cmptol" still reach `mOptions`.
                                mOptions[key] = val;
                            }
                        }
                    }
                    else
                    {

                        tpath = cl;
                    }

                }
                // With no path argument, the folder comes from the machine-level environment
                // variable. If that variable is unset, `Directory.Exists(null)` returns false and
                // "Path not valid" is printed with nothing after it.
                if (tpath == "")
                {
                    string testDir = Environment.GetEnvironmentVariable("EUREKA_BATCH_TEST_DIR", EnvironmentVariableTarget.Machine);
                    if (Directory.Exists(testDir))
                    {
                        SimFolder(testDir);
                    }
                    else
                    {
                        Console.WriteLine("Path not valid " + testDir);
                    }
                }
                else
                {
                    // A folder is checked before a file, so a folder path always goes to
                    // `SimFolder`.
                    if (Directory.Exists(tpath))
                    {
                        SimFolder(tpath);
                    }
                    else if (System.IO.File.Exists(tpath))
                    {
                        Console.WriteLine("Testing " + tpath);
                        Launch(tpath);
                    }
                    else
                    {
                        Console.WriteLine("Path not valid " + tpath);
                    }

                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception::OnLogMessage " + ex.Message);
            }
        }


        public static void OnQuit()
        {
            Console.WriteLine("OnQuit event");
        }

        /// <summary>
        /// Receives an untyped event argument. Anything that is not a `Message` is ignored without
        /// output. The fields are copied into a new entry and added to `mLogs`. If reading any
        /// field throws, the exception is printed and that message is not added.
        /// </summary>
        public static void OnLogMessage(object LogMessage)
        {
            Message msg = LogMessage as Message;
            if (msg != null)
            {
                try
                {
                    SimulationLogMessage logMsg = new SimulationLogMessage();
                    logMsg.Code = msg.Code;
                    logMsg.Type = msg.Type;
                    logMsg.Message = msg.Text;
                    logMsg.File = msg.Where.File;
                    logMsg.Line = msg.Where.line;
                    mLogs.Add(logMsg);
                    if (mPrintAllMessages)
                    {
                        Console.WriteLine(string.Format("Msg code {0} type {1} text {2}", logMsg.Code, logMsg.Type, logMsg.Message));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception::OnLogMessage " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Prints every entry collected in `mLogs`, in arrival order, with the same format
        /// `OnLogMessage` uses for its echo.
        /// </summary>
        public static void PrintLogMessage()
        {
            for (int i = 0; i < mLogs.Count; i++)
            {
                SimulationLogMessage logMsg = mLogs[i];
                Console.WriteLine(string.Format("Msg code {0} type {1} text {2}", logMsg.Code, logMsg.Type, logMsg.Message));
            }

        }
        /// <summary>
        /// The argument must be a boxed int, or the unboxing cast throws. The tool node is always
        /// read from controller 0. Its mounted tool code is looked up in that controller's tool
        /// library. When the library has no tool for the code, nothing is printed or saved.
        /// Otherwise the tool's OffsetZ is printed, and with "tlimg" a PNG named "tool" plus the
        /// code is written to the project directory.
        /// </summary>
        public static void OnChannel1ToolChanged(object kine_index)
        {
            Controller controller = mApp.ActiveProject().GetControllerByIndex(0);
            ToolNode toolNode = controller.GetToolNode((int)kine_index);
            string toolCode = toolNode.MountedTool;
            Tool tool = controller.Machine.ToolLibrary.GetTool(toolCode);
            if (tool != null)
            {
                Console.WriteLine("Load tool code="+ toolCode+" L="+tool.OffsetZ);
                TreeNode node = toolNode.KineTreeNode;
                string prjRelPath = mApp.ActiveProject().ProjectDirectory;
                if (mToolSnapshot)
                {
                    mApp.ActiveProject().GetView().NodeSnapShot(node, 1, true, prjRelPath+"tool"+toolCode+".png", 400, 300, "png");
                }
            }
        }

    }

}
