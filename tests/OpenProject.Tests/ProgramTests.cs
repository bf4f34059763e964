/*
 * Tests the built program end to end. Each test writes a project file into a fresh temporary
 * folder and runs the program there as a separate dotnet process, with relative paths and options.
 * It then checks the program's standard output and the files it leaves behind. The expected values
 * follow from the Part project as the host library classes read it.
 */
using System;
using System.Diagnostics;
using System.IO;
using BigGustave;
using Xunit;

namespace OpenProject.Tests
{
    // Each test runs the built program in a process of its own, since Program keeps its options
    // in static fields.
    public class ProgramTests
    {
        /// <summary>
        /// Two type-2 messages and one type-1 message give two errors and one warning. The three
        /// messages and the tool change at kine 0 make the run's four steps, in file order, and the
        /// deviations feed the comparison tests.
        /// </summary>
        private const string Part = @"<project>
  <controller>
    <report file='cnc1.xml'/>
    <workpiece>
      <shape name='Stock' stock='true' deviations='0.35 -0.3 0.05'/>
      <shape name='Part' deviations='0.25 -0.1'/>
    </workpiece>
    <tool code='T1' offsetZ='120.5'/>
    <toolnode tool='T1'/>
  </controller>
  <message code='100' type='1' file='part.nc' line='12'>Feed rate above the limit</message>
  <toolchange kine='0'/>
  <message code='200' type='2' file='part.nc' line='40'>Tool holder collision</message>
  <message code='300' type='2' file='part.nc' line='41'>Axis limit</message>
</project>";

        // A fresh folder for each test; the program runs in it and is given relative paths,
        // since an argument that starts with '/' is read as an option.
        private readonly string mDir = Directory.CreateTempSubdirectory("openproject").FullName;

        private string InDir(string name)
        {
            return Path.Combine(mDir, name);
        }

        /// <summary>
        /// Creates any subfolder and returns the path relative to mDir, which is the run's working
        /// directory.
        /// </summary>
        private string WriteProject(string xml, string name = "part.epf")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(InDir(name)));
            File.WriteAllText(InDir(name), xml);
            return name;
        }

        /// <summary>
        /// Reads all of standard output before WaitForExit so that a full pipe cannot block the
        /// child; standard error is not captured.
        /// </summary>
        private string Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = mDir };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OpenProject.dll"));
            foreach (string arg in args) start.ArgumentList.Add(arg);
            using Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// Counts non-overlapping occurrences: splitting "a x b x" on "x" gives three pieces, so
        /// the count is two.
        /// </summary>
        private static int Count(string text, string part)
        {
            return text.Split(part).Length - 1;
        }

        [Fact]
        public void OneProjectPrintsCountsMessagesAndWritesTheLog()
        {
            string output = Run(WriteProject(Part));
            Assert.Contains("Error count: 2", output);
            Assert.Contains("Warning count: 1", output);
            Assert.Contains("Msg code 100 type 1 text Feed rate above the limit", output);
            Assert.Contains("Msg code 300 type 2 text Axis limit", output);
            string logs = File.ReadAllText(InDir("logs.txt"));
            Assert.Contains("Tool holder collision", logs);
            Assert.Contains("Axis limit", logs);
            Assert.Contains("OnQuit event", output);
        }

        [Fact]
        public void FolderTestsEveryProjectBelowIt()
        {
            WriteProject(Part);
            string nested = WriteProject(Part, Path.Combine("sub", "other.epf"));
            // Both projects are found, and the nested one is named relative to ".". Each gets its
            // own quit and its own logs.txt beside it.
            string output = Run(".");
            Assert.Contains("Testing project " + Path.Combine(".", nested), output);
            Assert.Equal(2, Count(output, "OnQuit event"));
            Assert.True(File.Exists(InDir("logs.txt")));
            Assert.True(File.Exists(InDir(Path.Combine("sub", "logs.txt"))));
        }

        [Fact]
        public void MissingPathIsNotValid()
        {
            Assert.Contains("Path not valid none.epf", Run("none.epf"));
            // With no argument the printed path is empty, leaving only the trailing space.
            Assert.Equal("Path not valid ", Run().TrimEnd('\n', '\r'));
        }

        [Fact]
        public void ReferencesAreGeneratedAndCompared()
        {
            string file = WriteProject(Part);
            // Controller resolves report paths against the project folder, so the expected path is
            // absolute.
            string report = InDir("cnc1.xml");
            Assert.Contains("No reference file for xml report " + report, Run(file));
            Run(file, "-ref");
            Assert.Contains("Generated reference file for xml report " + report + ".ref", Run(file, "-ref"));
            Assert.Contains("XML report compared successfully! " + report, Run(file));
            // Rewriting the project changes the text stored in the run's report, so it no longer
            // matches the saved .ref file.
            WriteProject(Part.Replace("Axis limit", "Spindle stop"));
            Assert.Contains("ERROR: XML report mismatching!", Run(file));
        }

        [Fact]
        public void WorkpieceSnapshotsAreWritten()
        {
            Run(WriteProject(Part), "-wpimg");
            foreach (string name in new[] { "xy", "zx", "xz", "x_yneg", "yz", "y_zneg" })
            {
                // View writes a blank PNG of the requested size, so only the six file names and
                // their dimensions can be checked.
                Png png = Png.Open(InDir("snapshot_" + name + ".png"));
                Assert.Equal(400, png.Width);
                Assert.Equal(300, png.Height);
            }
        }

        [Fact]
        public void ComparisonExportsTheFacesOutsideTheTolerance()
        {
            string file = WriteProject(Part);
            string output = Run(file, "-cmpdesign", "-cmpstock");
            // The design deviations are 0.25 and -0.1. Only 0.25 is exported as excess, giving one
            // facet, and -0.1 falls in no gauge range, so no gauges file is written.
            Assert.Equal(1, Count(File.ReadAllText(InDir("exceeding_on_designmodel.stl")), "facet normal"));
            Assert.Contains("No gauges found", output);
            Assert.False(File.Exists(InDir("gauges_on_designmodel.stl")));
            // ExportLevels writes each deviation as the last coordinate of a vertex line, hence
            // the leading space and the newline.
            Assert.Contains(" 0.35\n", File.ReadAllText(InDir("exceeding_onstock.stl")));
            Assert.Contains(" -0.3\n", File.ReadAllText(InDir("gauges_onstock.stl")));

            // A tolerance of 0.4 is above both 0.25 and 0.35, so neither comparison finds any
            // excess.
            output = Run(file, "-cmpdesign", "-cmpstock", "-cmptol=0.4");
            Assert.Equal(2, Count(output, "No excess found"));
        }

        [Fact]
        public void ComparisonNeedsADesignShape()
        {
            // Only the stock shape remains; the program reports this, skips both comparisons and
            // still quits.
            string output = Run(WriteProject(Part.Replace("<shape name='Part' deviations='0.25 -0.1'/>", "")), "-cmpdesign", "-cmpstock");
            Assert.Contains("Missing design shape for comparison", output);
            Assert.DoesNotContain("Comparing with", output);
            Assert.Contains("OnQuit event", output);
        }

        [Fact]
        public void ReportsCarryTheLanguage()
        {
            Run(WriteProject(Part), "-rptexcel", "-rpthtml", "-lang=it");
            Assert.Contains("Tool holder collision", File.ReadAllText(InDir("part_ExcelReport.csv")));
            // The -lang value becomes the host's Language, which the HTML report writes as its
            // lang attribute.
            Assert.Contains("lang=\"it\"", File.ReadAllText(InDir("part_HtmlReport.html")));
        }

        [Fact]
        public void RecordingsHoldTheRunOnlyWhenAskedFor()
        {
            string file = WriteProject(Part);
            Run(file);
            Assert.False(File.Exists(InDir("simreview.evdf")));
            Assert.False(File.Exists(InDir("simreview.evpf")));
            Run(file, "-evdf", "-evpf");
            foreach (string name in new[] { "simreview.evdf", "simreview.evpf" })
            {
                string[] events = File.ReadAllLines(InDir(name));
                // When recording is enabled there is one line per run step: three messages and one
                // tool change.
                Assert.Equal(4, events.Length);
                Assert.Contains("toolchange 0", events);
            }
        }

        [Fact]
        public void ToolChangeLoadsTheMountedTool()
        {
            Assert.Contains("Load tool code=T1 L=120", Run(WriteProject(Part), "-tlimg"));
            Assert.True(File.Exists(InDir("toolT1.png")));

            // The library has no tool with code T9, so nothing is loaded, yet the run goes on to
            // message 200.
            string output = Run(WriteProject(Part.Replace("<toolnode tool='T1'/>", "<toolnode tool='T9'/>")), "-tlimg");
            Assert.DoesNotContain("Load tool", output);
            Assert.Contains("Msg code 200", output);
        }

        [Fact]
        public void PamPrintsTheMessagesAgainAfterTheResults()
        {
            string file = WriteProject(Part);
            Assert.Equal(1, Count(Run(file), "Msg code 300"));
            string output = Run(file, "-pam");
            Assert.Equal(2, Count(output, "Msg code 300"));
            // With -pam the messages print a second time, after the results header.
            Assert.True(output.LastIndexOf("Msg code 100") > output.IndexOf("Simulation results:"));
        }
    }
}
