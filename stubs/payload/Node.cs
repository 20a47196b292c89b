// Stand-in for the packaged Node.js runtime, which can't be had here. It replaces its own process
// with `node` from PATH, handing on all its arguments unchanged, so exit code, output and Kill reach node.
using System;
using System.Linq;
using System.Runtime.InteropServices;

internal static class Node {
    [DllImport("libc", SetLastError = true)]
    private static extern int execvp(string file, string[] argv);

    private static int Main(string[] args) {
        execvp("node", new[] { "node" }.Concat(args).Concat(new string[] { null }).ToArray());
        Console.Error.WriteLine("node를 시작할 수 없습니다. (errno " + Marshal.GetLastWin32Error() + ")");
        return 127;
    }
}
