/*
 * Runs one project through the simulation host. It opens the project with the lang option, starts
 * the simulation and waits until a timer sees the simulation stop. It then analyses and reports
 * according to the options and quits the host.
 */
using System.Threading;
using EurekaLauncher;

namespace OpenProject
{
    internal partial class Program
    {
        static Program()
        {
            // Attached once, so that a folder run does not stack the handler.
            mTimer.Elapsed += (sender, e) =>
            {
                if (!mApp.Simulation.IsRunning) mIsSimRun = false;
            };
        }

        private static bool IsOptionTrue(string key)
        {
            string val;
            // An option counts only when its value is exactly "true"; a missing key gives false.
            return mOptions.TryGetValue(key, out val) && val == "true";
        }

        public static void Launch(string file)
        {
            string lang;
            mOptions.TryGetValue("lang", out lang);
            mApp = Launcher.Start(lang);
            mApp.OnQuit += OnQuit;
            mApp.OnLogMessage += OnLogMessage;
            mApp.OnChannel1ToolChanged += OnChannel1ToolChanged;
            mApp.OpenProject(file);

            mIsSimRun = true;
            DoSimulation();
            mTimer.Start();
            // Polled every 100 ms; only the timer handler from the static constructor clears the
            // flag, once the simulation is no longer running.
            while (mIsSimRun)
            {
                Thread.Sleep(100);
            }
            mTimer.Stop();

            AnalyzeResults(IsOptionTrue("wpimg"), IsOptionTrue("cmpstock"), IsOptionTrue("cmpdesign"),
                IsOptionTrue("rpthtml"), IsOptionTrue("rptexcel"), IsOptionTrue("evdf"), IsOptionTrue("evpf"));
            if (IsOptionTrue("ref"))
            {
                GenerateRef();
            }
            else
            {
                CheckControllerReports();
            }
            if (IsOptionTrue("pam"))
            {
                PrintLogMessage();
            }
            mApp.Quit();
        }
    }
}
