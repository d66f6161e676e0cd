/*
 * Tests the ProfileMaker program end to end by loading its assembly, writing a one-entry prog.env
 * into a fresh temp folder, invoking its entry point with no arguments and reading the values it
 * prints. Each test first creates registry values under a test key in the current-user or
 * local-machine hive, or files in the temp folder. It then checks the printed name, version,
 * install folder and uninstall string, and the contents of the profiles folder. The constructor
 * makes the temp folder current, and Dispose restores the old folder and removes the temp folder
 * and the test key from both hives.
 */
namespace ProfileMaker.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using Microsoft.Win32;
    using Newtonsoft.Json.Linq;
    using Xunit;

    // Main works in the process's current folder, so the tests of this one class run one at a time.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// All registry data goes under this key, so Dispose can clear each hive with one call.
        /// </summary>
        private const string TEST_KEY = @"SOFTWARE\ProfileMakerTests";
        /// <summary>
        /// Static, so it is loaded once and shared by every test; its EntryPoint is the program's
        /// Main.
        /// </summary>
        private static readonly Assembly program = Assembly.Load("ProfileMaker");
        private readonly string oldFolder = Environment.CurrentDirectory;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "pm-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            // Main reads prog.env and writes profiles relative to the current folder, so this
            // isolates each test's files.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            // The temp folder stops being current before it is deleted.
            Environment.CurrentDirectory = oldFolder;
            Directory.Delete(folder, true);
            // Passing false means no error when a test never created the key.
            Registry.CurrentUser.DeleteSubKeyTree(TEST_KEY, false);
            Registry.LocalMachine.DeleteSubKeyTree(TEST_KEY, false);
        }

        /// <summary>
        /// Takes alternating names and values, so it needs an even count; ("Count", 7) stores an
        /// int, which the registry keeps as a DWORD.
        /// </summary>
        private static void Key(RegistryKey hive, string path, params object[] nameValues)
        {
            // CreateSubKey opens an existing key and creates any missing parents, such as Apps.
            using (RegistryKey key = hive.CreateSubKey(TEST_KEY + "\\" + path))
            {
                for (int i = 0; i < nameValues.Length; i += 2) { key.SetValue((string)nameValues[i], nameValues[i + 1]); }
            }
        }

        // Writes a one-entry prog.env, runs Main and returns the four printed values.
        private string[] Run(string progName, string regType, string regPath, string nameKey, string versionKey,
            string installDir = "", string nameExclude = "", string versionExclude = "",
            string uninstallRegPath = "", string uninstallString = "")
        {
            JObject entry = new JObject
            {
                ["progName"] = progName, ["procName"] = progName + ".exe", ["regType"] = regType,
                ["regPath"] = regPath, ["nameKey"] = nameKey, ["versionKey"] = versionKey,
                ["nameExclude"] = nameExclude, ["versionExclude"] = versionExclude, ["installDir"] = installDir,
                ["uninstallRegPath"] = uninstallRegPath, ["uninstallString"] = uninstallString,
            };
            // The file is overwritten on every call, so a second Run in one test replaces the
            // entry.
            File.WriteAllText("prog.env", new JObject { ["programs"] = new JArray(entry) }.ToString());
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            // The finally restores the console even when Main throws, which Invoke wraps in a
            // TargetInvocationException.
            Console.SetOut(output);
            try { program.EntryPoint.Invoke(null, new object[] { new string[0] }); }
            finally { Console.SetOut(oldOut); }
            string[] lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            string[] values = new string[4];
            // Each line is read as "label: value" and keeps the text after the first ": ", for
            // example "Name: Foo" gives "Foo".
            for (int i = 0; i < 4; i++) { values[i] = lines[i].Substring(lines[i].IndexOf(": ") + 2); }
            return values;
        }

        [Fact]
        public void ProfileRunPrintsFourLinesAndListsEveryFile()
        {
            string install = Path.Combine(folder, "app");
            Directory.CreateDirectory(Path.Combine(install, "sub"));
            File.WriteAllText(Path.Combine(install, "a.txt"), "abc");
            File.WriteAllText(Path.Combine(install, "sub", "b.txt"), "hello");
            Directory.CreateDirectory("profiles");
            // This stale profile must be gone afterwards, since only Foo.pf may remain.
            File.WriteAllText(Path.Combine("profiles", "old.pf"), "");

            string[] values = Run("Foo", "none", "", "Foo", "1.0", install, uninstallString: "remove.exe");

            Assert.Equal(new[] { "Foo", "1.0", install, "remove.exe" }, values);
            Assert.Equal(new[] { Path.Combine("profiles", "Foo.pf") }, Directory.GetFiles("profiles"));
            string profile = File.ReadAllText(Path.Combine("profiles", "Foo.pf"));
            // The profile uses "\n" line breaks, not Environment.NewLine; sizes 3 and 5 are the
            // byte lengths of "abc" and "hello".
            Assert.Contains("\"filepath\" : \"" + Path.Combine(install, "a.txt") + "\",\n        \"size\" : \"3\"", profile);
            Assert.Contains("\"filepath\" : \"" + Path.Combine(install, "sub", "b.txt") + "\",\n        \"size\" : \"5\"", profile);
            Assert.EndsWith("    }\n]}", profile);
        }

        [Theory]
        [InlineData("user")]
        [InlineData("machine")]
        public void RegistryLookupReadsTheKeyAndTheUninstallKey(string regType)
        {
            RegistryKey hive = regType == "user" ? Registry.CurrentUser : Registry.LocalMachine;
            Key(hive, "App", "DisplayName", "Foo", "DisplayVersion", "2.1", "InstallLocation", folder);
            Key(hive, "Uninstall", "UninstallString", "remove.exe");

            // The "key:" form reads the named value from regPath; the uninstall string is read
            // from uninstallRegPath instead.
            string[] values = Run("Foo", regType, TEST_KEY + @"\App", "key:DisplayName", "key:DisplayVersion",
                "key:InstallLocation", uninstallRegPath: TEST_KEY + @"\Uninstall", uninstallString: "key:UninstallString");

            Assert.Equal(new[] { "Foo", "2.1", folder, "remove.exe" }, values);
            Assert.True(File.Exists(Path.Combine("profiles", "Foo.pf")));
        }

        [Fact]
        public void NewestVersionPicksTheHighestMatchingSubkey()
        {
            Key(Registry.CurrentUser, @"Apps\foo 1.2", "DisplayName", "Foo", "DisplayVersion", "1.2");
            Key(Registry.CurrentUser, @"Apps\foo 2.0", "DisplayName", "Foo", "DisplayVersion", "2.0");
            Key(Registry.CurrentUser, @"Apps\foo 10.0", "DisplayName", "Foo", "DisplayVersion", "10.0");
            Key(Registry.CurrentUser, @"Apps\foo 3.0", "DisplayName", "Other", "DisplayVersion", "3.0");
            Key(Registry.CurrentUser, @"Apps\bar 4.0", "DisplayName", "Foo", "DisplayVersion", "4.0");

            // The trailing "~" matches subkeys starting with "foo". "foo 3.0" fails the name and
            // "bar 4.0" the prefix, leaving 1.2, 2.0 and 10.0. 10.0 wins only under numeric
            // comparison, since "2.0" sorts after "10.0" as text.
            string[] values = Run("Foo", "user", TEST_KEY + @"\Apps\foo~", "key:DisplayName", "key:DisplayVersion");

            Assert.Equal("Foo", values[0]);
            Assert.Equal("10.0", values[1]);
        }

        [Fact]
        public void ValueFormsResolveAndExcludesAreRemoved()
        {
            string exe = program.Location;

            string[] values = Run("Foo", "none", "", "alt?key:DisplayName?Foo (x64) ", "file:" + exe,
                nameExclude: "(x64)", versionExclude: ".0", uninstallString: "ref:nameKey");

            Assert.Equal("Foo", values[0]);
            Assert.Equal(FileVersionInfo.GetVersionInfo(exe).FileVersion.Replace(".0", ""), values[1]);
            Assert.Equal("Foo (x64) ", values[3]);
            // prog.env carries no version resource, so the file form yields an empty version.
            Assert.Equal("", Run("Foo", "none", "", "Foo", "file:prog.env")[1]);
        }

        [Theory]
        [InlineData("none", "App", "key:DisplayName")]
        [InlineData("other", "App", "key:DisplayName")]
        [InlineData("user", @"Missing\foo~", "key:DisplayName")]
        [InlineData("user", "App", "key:Count")]
        [InlineData("user", "App", "file:")]
        public void ReadsEmpty(string regType, string regPath, string nameKey)
        {
            // Count is a DWORD, not a string, so reading it as the name must give empty.
            Key(Registry.CurrentUser, "App", "DisplayName", "Foo", "Count", 7);
            if (nameKey == "file:") { nameKey += program.Location; }

            string[] values = Run("Foo", regType, TEST_KEY + "\\" + regPath, nameKey, "");

            Assert.Equal("", values[0]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("missing")]
        public void NoProfileWithoutAnInstallFolder(string installDir)
        {
            Run("Foo", "none", "", "Foo", "1.0", installDir);

            // The profiles folder must still exist here, or GetFiles would throw.
            Assert.Empty(Directory.GetFiles("profiles"));
        }
    }
}
