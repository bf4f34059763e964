// Stand-in for the simulation host's library (namespace Eureka), which can't be had here:
// the project, its controllers, machines, tools and workpieces, read from the project file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BigGustave;

namespace Eureka
{
    public class Project
    {
        private readonly Application mApp;
        private readonly string mFile;
        private readonly List<Controller> mControllers = new List<Controller>();
        internal readonly List<object> Run = new List<object>();
        internal readonly List<Message> Log = new List<Message>();

        internal Project(Application app, string file)
        {
            mApp = app;
            mFile = Path.GetFullPath(file);
            ProjectDirectory = Path.GetDirectoryName(mFile) + Path.DirectorySeparatorChar;
            XElement root = XDocument.Load(mFile).Root;
            foreach (XElement e in root.Elements())
            {
                if (e.Name == "controller") mControllers.Add(new Controller(e, ProjectDirectory));
                else if (e.Name == "message") Run.Add(new Message(e));
                else if (e.Name == "toolchange") Run.Add((int)e.Attribute("kine"));
            }
        }

        public string ProjectDirectory { get; }
        public bool CollisionDetection { get; set; }
        public int ErrorCount => Log.Count(m => m.Type == 2);
        public int WarningCount => Log.Count(m => m.Type == 1);

        // The stand-in has no error categories to configure.
        public void SetErrorConfig(int type, int value)
        {
        }

        public int GetControllerCount()
        {
            return mControllers.Count;
        }

        public Controller GetControllerByIndex(int index)
        {
            return ItemAt(mControllers, index);
        }

        public View GetView()
        {
            return new View();
        }

        public string ExportReport(string name, string folder, string type)
        {
            bool html = type == "HtmlReport";
            string file = folder + Path.GetFileNameWithoutExtension(mFile) + name + (html ? ".html" : ".csv");
            var rows = Log.Select(m => new object[] { m.Code, m.Type, m.Where.File, m.Where.line, m.Text });
            if (html)
            {
                XElement page = new XElement("html", new XAttribute("lang", mApp.Language),
                    new XElement("body",
                        new XElement("p", "Errors: " + ErrorCount),
                        new XElement("p", "Warnings: " + WarningCount),
                        new XElement("table", rows.Select(r => new XElement("tr", r.Select(f => new XElement("td", f)))))));
                File.WriteAllText(file, "<!DOCTYPE html>\n" + page);
            }
            else
            {
                var lines = new List<string> { "Errors," + ErrorCount, "Warnings," + WarningCount, "Code,Type,File,Line,Text" };
                lines.AddRange(rows.Select(r => string.Join(",", r.Select(f => "\"" + f.ToString().Replace("\"", "\"\"") + "\""))));
                File.WriteAllLines(file, lines);
            }
            return file;
        }

        public void SaveLogs(string file)
        {
            File.WriteAllLines(file, Log.Select(m => m.ToString()));
        }

        // Each controller's report files: an XML list of the run's messages.
        internal void WriteReports()
        {
            foreach (Controller controller in mControllers)
                foreach (object file in controller.GetReportFiles())
                    new XElement("report", Log.Select(m => m.Source)).Save(file.ToString());
        }

        internal static T ItemAt<T>(List<T> list, int index) where T : class
        {
            return index >= 0 && index < list.Count ? list[index] : null;
        }
    }

    public class Controller
    {
        private readonly List<string> mReportFiles = new List<string>();
        private readonly List<ToolNode> mToolNodes = new List<ToolNode>();

        internal Controller(XElement controller, string projectDirectory)
        {
            foreach (XElement report in controller.Elements("report"))
                mReportFiles.Add(Path.GetFullPath(Path.Combine(projectDirectory, (string)report.Attribute("file"))));
            foreach (XElement node in controller.Elements("toolnode"))
                mToolNodes.Add(new ToolNode((string)node.Attribute("tool")));
            Machine = new Machine(controller);
        }

        public Machine Machine { get; }

        public object[] GetReportFiles()
        {
            return mReportFiles.ToArray<object>();
        }

        public ToolNode GetToolNode(int kineIndex)
        {
            return Project.ItemAt(mToolNodes, kineIndex);
        }
    }

    public class Machine
    {
        private readonly List<TreeNode> mWorkpieces = new List<TreeNode>();

        internal Machine(XElement controller)
        {
            foreach (XElement workpiece in controller.Elements("workpiece"))
                mWorkpieces.Add(new TreeNode(workpiece.Elements("shape").Select(s => new Shape(s))));
            ToolLibrary = new ToolLibrary(controller.Elements("tool"));
        }

        public ToolLibrary ToolLibrary { get; }

        public TreeNode GetWorkpieceByIndex(int index)
        {
            return Project.ItemAt(mWorkpieces, index);
        }
    }

    public class ToolLibrary
    {
        private readonly Dictionary<string, Tool> mTools = new Dictionary<string, Tool>();

        internal ToolLibrary(IEnumerable<XElement> tools)
        {
            foreach (XElement tool in tools)
                mTools[(string)tool.Attribute("code")] = new Tool((double?)tool.Attribute("offsetZ") ?? 0);
        }

        public Tool GetTool(string code)
        {
            Tool tool;
            mTools.TryGetValue(code, out tool);
            return tool;
        }
    }

    public class Tool
    {
        internal Tool(double offsetZ)
        {
            OffsetZ = offsetZ;
        }

        public double OffsetZ { get; }
    }

    public class ToolNode
    {
        internal ToolNode(string mountedTool)
        {
            MountedTool = mountedTool;
        }

        public string MountedTool { get; }
        public TreeNode KineTreeNode { get; } = new TreeNode(Enumerable.Empty<Shape>());
    }

    public class TreeNode
    {
        internal TreeNode(IEnumerable<Shape> shapes)
        {
            Shapes = new Shapes(shapes.ToList());
        }

        public Shapes Shapes { get; }
    }

    public class Shapes
    {
        private readonly List<Shape> mShapes;

        internal Shapes(List<Shape> shapes)
        {
            mShapes = shapes;
        }

        public int Count => mShapes.Count;

        public object Item(int index)
        {
            return mShapes[index];
        }
    }

    public class Shape
    {
        private readonly bool mIsStock;

        internal Shape(XElement shape)
        {
            Name = (string)shape.Attribute("name");
            mIsStock = (bool?)shape.Attribute("stock") ?? false;
            string deviations = (string)shape.Attribute("deviations") ?? "";
            Deviations = deviations.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(XmlConvert.ToDouble).ToArray();
        }

        public string Name { get; }

        // Stand in for the geometry: the deviations (mm) of this shape's faces from the other shape.
        internal double[] Deviations { get; }

        public bool IsStock()
        {
            return mIsStock;
        }
    }

    public class View
    {
        // A renderer is not rebuilt: the snapshot is a blank PNG of the size asked for.
        public void NodeSnapShot(TreeNode node, int view, bool fit, string file, int width, int height, string format)
        {
            File.WriteAllBytes(file, PngBuilder.Create(width, height, true).Save());
        }
    }

    public class Message
    {
        internal Message(XElement message)
        {
            Source = message;
            Code = (int)message.Attribute("code");
            Type = (int)message.Attribute("type");
            Text = message.Value;
            Where = new MessageLocation((string)message.Attribute("file") ?? "", (int?)message.Attribute("line") ?? 0);
        }

        internal XElement Source { get; }
        public int Code { get; }
        public int Type { get; }
        public string Text { get; }
        public MessageLocation Where { get; }

        public override string ToString()
        {
            return Code + " " + Type + " " + Where.File + ":" + Where.line + " " + Text;
        }
    }

    public class MessageLocation
    {
        internal MessageLocation(string file, int line)
        {
            File = file;
            this.line = line;
        }

        public string File { get; }
        public int line { get; }
    }
}
