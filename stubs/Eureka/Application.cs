// Stand-in for the simulation host's library (namespace Eureka), which can't be had here.
// It opens a project file in the plain XML form that the README shows and plays its messages
// and tool changes as the simulation run; nothing is machined or drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Eureka
{
    public class Application
    {
        private Project mProject;

        public Application()
        {
            Simulation = new Simulation(this);
        }

        public string Language { get; set; } = "en";
        public Simulation Simulation { get; }
        public Options Options { get; } = new Options();
        public MachinedStockVsDesignModelComparison MachinedStockVsDesignModelComparison { get; } = new MachinedStockVsDesignModelComparison();

        public event Action OnQuit;
        public event Action<object> OnLogMessage;
        public event Action<object> OnChannel1ToolChanged;

        public void OpenProject(string path)
        {
            mProject = new Project(this, path);
        }

        public Project ActiveProject()
        {
            return mProject;
        }

        public void Quit()
        {
            OnQuit?.Invoke();
        }

        // A step of the run is a Message or the boxed kine index of a tool change.
        internal void RaiseStep(object step)
        {
            if (step is Message)
                OnLogMessage?.Invoke(step);
            else
                OnChannel1ToolChanged?.Invoke(step);
        }
    }

    public class Options
    {
        public bool OptionalStop { get; set; }
        public bool EndSimulationMessage { get; set; }
        public bool WarnMsgOnSimStop { get; set; }
        public bool DisableMessageBoxes { get; set; }
        public int MaterialRemovalUpdateMode { get; set; }
    }

    public interface IEurekaSimulationDisp
    {
        int Speed { get; set; }
        bool IsRunning { get; }
        void Start(int mode, bool stepByStep, int flags);
    }

    public class Simulation : IEurekaSimulationDisp
    {
        private readonly Application mApp;
        private volatile bool mIsRunning;

        internal Simulation(Application app)
        {
            mApp = app;
        }

        public int Speed { get; set; }
        public bool IsRunning => mIsRunning;
        public SimRecorder Recorder { get; } = new SimRecorder();

        // Plays the run on a thread of its own and returns at once.
        public void Start(int mode, bool stepByStep, int flags)
        {
            mIsRunning = true;
            new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            Project project = mApp.ActiveProject();
            try
            {
                foreach (object step in project.Run)
                {
                    Message msg = step as Message;
                    if (msg != null) project.Log.Add(msg);
                    Recorder.Record(msg != null ? "message " + msg : "toolchange " + step);
                    try
                    {
                        mApp.RaiseStep(step);
                    }
                    catch (Exception)
                    {
                        // A handler's exception does not stop the run.
                    }
                }
                project.WriteReports();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Simulation: " + ex.Message);
            }
            finally
            {
                mIsRunning = false;
            }
        }
    }

    public class SimRecorder
    {
        private readonly List<string> mEvents = new List<string>();

        public bool Enabled { get; set; }

        internal void Record(string line)
        {
            if (Enabled) mEvents.Add(line);
        }

        public void Save(string file)
        {
            File.WriteAllLines(file, mEvents);
        }
    }
}
