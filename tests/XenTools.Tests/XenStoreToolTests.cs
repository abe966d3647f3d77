using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace XenTools.Tests
{
    public class XenStoreToolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh store, disposed after
        /// it.
        /// </summary>
        readonly Store store = new Store();

        public void Dispose() => store.Dispose();

        [Fact]
        public void WriteThenRead()
        {
            Assert.Equal((0, ""), Store.XenStoreTool("write", "data/greeting", "hello"));
            Assert.Equal("hello", store["data/greeting"]);
            // One call may chain several commands; the "~/" form reaches the same node as the
            // relative path.
            Assert.Equal((0, "hello\nhello\n"), Store.XenStoreTool("read", "data/greeting", "read", "~/data/greeting"));
        }

        [Fact]
        public void ListAndDirAreDepthFirst()
        {
            Store.XenStoreTool("write", "data/a/b", "1", "write", "data/a/c", "2", "write", "data/z", "3");
            Assert.Equal((0, "data/a/b\ndata/a/c\n"), Store.XenStoreTool("ls", "data/a"));
            // dir lists depth first and prints parent nodes with an empty value, so data/a and its
            // children come before data/z.
            Assert.Equal((0, "data/a = \ndata/a/b = 1\ndata/a/c = 2\ndata/z = 3\n"), Store.XenStoreTool("dir", "data"));
        }

        [Fact]
        public void RemoveTakesTheSubtree()
        {
            Store.XenStoreTool("write", "data/a/b", "1", "write", "data/z", "3");
            Assert.Equal((0, "data/z\n"), Store.XenStoreTool("rm", "data/a", "list", "data"));
            Assert.Null(store["data/a/b"]);
        }

        [Fact]
        public void WatchPrintsNowAndOnChangeThenStopsAfterAMinute()
        {
            Store.XenStoreTool("write", "data/greeting", "hello");
            var watch = Task.Run(() => Store.XenStoreTool("watch", "data/greeting"));
            Thread.Sleep(2000);
            store.Device.Write("data/greeting", "world");
            // The 75-second bound leaves room beyond the minute after which the watch stops.
            Assert.True(watch.Wait(75 * 1000));
            Assert.Equal((0, "data/greeting:hello\ndata/greeting:world\n"), watch.Result);
        }

        [Fact]
        public void MissingNodeAndMissingDevice()
        {
            // A missing node throws instead of returning an exit code.
            var missing = Assert.Throws<Win32Exception>(() => Store.XenStoreTool("read", "data/nothing"));
            Assert.Equal(2, missing.NativeErrorCode);
            Assert.Throws<Win32Exception>(() => store.Device.List("data/nothing"));

            // With no device created, the tool returns exit code 1 and a message instead of
            // throwing.
            using (new Store(create: false))
                Assert.Equal((1, "XenIface not found\n"), Store.XenStoreTool("read", "data/greeting"));
        }
    }
}
