/*
 * Registers the DTM's COM class against a scratch CLSID key under HKEY_CLASSES_ROOT. It checks
 * that the FDT DTM, FDT DTM Device and HART categories are written as subkeys carrying those
 * default values, and that unregistering then deletes the whole CLSID key.
 */
using Microsoft.Win32;
using Xunit;

namespace DTMASDXXXX.Tests.BusinessObject
{
    public class ComRegistrationTests
    {
        [Fact]
        public void RegistersAndRemovesTheFdtCategories()
        {
            string key = @"CLSID\{ca6d3227-ea03-41aa-a433-fe9564179e4a}";
            // Writing here needs rights to HKEY_CLASSES_ROOT. ComRegister is given the full path,
            // including the hive name, of a key that already has Implemented Categories.
            Registry.ClassesRoot.CreateSubKey(key + @"\Implemented Categories").Close();

            DTMBO.DTMASDXXXX.ComRegister(@"HKEY_CLASSES_ROOT\" + key);
            using (RegistryKey categories = Registry.ClassesRoot.OpenSubKey(key + @"\Implemented Categories"))
            {
                Assert.Equal("FDT DTM", categories.OpenSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}").GetValue(""));
                Assert.Equal("FDT DTM Device", categories.OpenSubKey("{036D1491-387B-11D4-86E1-00E0987270B9}").GetValue(""));
                Assert.Equal("HART", categories.OpenSubKey("{036D1498-387B-11D4-86E1-00E0987270B9}").GetValue(""));
            }

            DTMBO.DTMASDXXXX.ComUnregister(@"HKEY_CLASSES_ROOT\" + key);
            Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
        }
    }
}
