/*
 * Shared helpers for tests: unique temporary folders, DXF files built from code/value pairs, and
 * reflection calls into non-public members. The Cli, Call and Field helpers find members by name
 * at run time. They unwrap TargetInvocationException so that a test sees the exception the target
 * actually threw.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace CadView.Tests
{
    /// <summary>Общее для тестов: временная папка, DXF из пар «код–значение», вызов Program.RunCli.</summary>
    static class Util
    {
        public static string Dir()
        {
            // Each call makes a fresh folder named with a GUID, so files from parallel tests
            // cannot collide. The folder is not removed afterwards.
            string d = Path.Combine(Path.GetTempPath(), "cadview_t_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Dxf(string path, params object[] pairs)
        {
            var sb = new StringBuilder();
            // Pairs are consumed two at a time, and a trailing odd item is dropped. Values are
            // formatted with the invariant culture so decimals keep a dot even under ru-RU.
            for (int i = 0; i + 1 < pairs.Length; i += 2) sb.Append(pairs[i]).Append("\r\n").Append(Convert.ToString(pairs[i + 1], System.Globalization.CultureInfo.InvariantCulture)).Append("\r\n");
            File.WriteAllText(path, sb.ToString(), Encoding.GetEncoding(1251));   // DXF до 2007 — в кодовой странице 1251
            return path;
        }

        public static void Cli(params string[] args)
        {
            // RunCli is private static on CadView.Program, so it is located through the assembly
            // that holds MainForm.
            var m = typeof(MainForm).Assembly.GetType("CadView.Program").GetMethod("RunCli", BindingFlags.NonPublic | BindingFlags.Static);
            try { m.Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static object Call(object o, string name, params object[] args)
        {
            // Looks up only instance methods, public or not, by name alone. Argument types are not
            // used to choose between overloads.
            var m = o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            try { return m.Invoke(o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }
    }
}
