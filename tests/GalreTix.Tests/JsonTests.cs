/*
 * Tests the JSON helpers the agent depends on. They cover which .NET type the parser gives each
 * JSON value, how two dictionaries merge the lists they both hold, and how an element key is
 * written and read back through the app list kept in DataCollection.configJSONObj. Each test first
 * calls Agent.Create to set up the agent's globals.
 */
using System.Collections;
using System.Collections.Generic;
using GalreTix;
using Xunit;

namespace GalreTix.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsedValuesKeepTheTypesThatCallersTest()
        {
            Agent.Create(ServiceTests.WinBackupApp);
            // The literal holds every JSON kind: int, a number too large for int, a fraction, a
            // date-like string, a boolean, a nested object with an array, and null.
            var data = Util.JSONStringToDictionary("{\"i\":7,\"big\":4294967296,\"f\":2.5,\"s\":\"2024-01-01T00:00:00\",\"b\":true,\"o\":{\"a\":[1,{\"x\":\"y\"}]},\"n\":null}");

            Assert.IsType<int>(data["i"]);
            // 4294967296 is 2^32, beyond the int range, so the test expects a double holding the
            // exact value rather than an int.
            Assert.IsType<double>(data["big"]);
            Assert.Equal(4294967296d, data["big"]);
            Assert.IsType<double>(data["f"]);
            Assert.Equal("2024-01-01T00:00:00", data["s"]);
            Assert.Equal(true, data["b"]);
            // A top-level object comes back as Dictionary<string, object> and an array as
            // ArrayList, but an object inside an array is a Hashtable, so callers must cast by
            // position.
            var nested = Assert.IsType<Dictionary<string, object>>(data["o"]);
            var list = Assert.IsType<ArrayList>(nested["a"]);
            Assert.Equal("y", ((Hashtable)list[1])["x"]);
            Assert.Null(data["n"]);
        }

        [Fact]
        public void MergedDictionariesJoinTheListsThatBothHold()
        {
            Agent.Create(ServiceTests.WinBackupApp);

            var merged = Util.MergeDictionaries(new Dictionary<string, object> { { "l", new ArrayList { 1, 2 } } }, new Dictionary<string, object> { { "l", new ArrayList { 2, 3 } } });

            // The shared 2 appears only once, so the merged list is the union 1, 2, 3 in
            // first-seen order.
            Assert.Equal(new ArrayList { 1, 2, 3 }, merged["l"]);
        }

        [Fact]
        public void ElementKeysAreReadAndWrittenThroughTheAppList()
        {
            Agent.Create(ServiceTests.WinBackupApp);
            DataCollection.configJSONObj = JSONAdaptor.JSONFormatter.Instance.ToObject(ServiceTests.WinBackupApp) as ArrayList;
            DataCollection.SetJSONElementKey("WINBACKUP", "WINBACKUP", "MONKEY", "wb-2");

            Assert.Equal("wb-2", DataCollection.GetJSONElementKey("WINBACKUP", "WINBACKUP", "MONKEY"));
            string json = JSONAdaptor.JSONFormatter.Instance.ToJSON(DataCollection.configJSONObj);
            var again = JSONAdaptor.JSONFormatter.Instance.ToObject(json) as ArrayList;
            var element = (Hashtable)((ArrayList)((Hashtable)again[0])["Elements"])[0];
            Assert.Equal("wb-2", element["MONKEY"]);
            // After a round trip through ToJSON and ToObject, the element must still hold the new
            // MONKEY and its untouched POLLINTERVAL.
            Assert.Equal("5", element["POLLINTERVAL"]);
        }
    }
}
