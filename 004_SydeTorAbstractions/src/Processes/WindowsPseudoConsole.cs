/*
 * Runs a Windows child process inside a pseudoconsole, so it can serve as an interactive terminal.
 * CreateSuspended sets up two pipes, starts a task that pumps console output to a callback, and
 * creates the console and a suspended child that is registered with a job; the caller then calls
 * Resume. Input goes through WriteAsync into a bounded channel, and one long-running writer task
 * drains that channel into the input pipe. Resize, Resume and Dispose share a lock, and Dispose
 * sets _console to zero so that only the first call tears the session down.
 */
using System.ComponentModel; using System.Runtime.InteropServices; using System.Diagnostics; using Microsoft.Extensions.Logging; using Microsoft.Win32.SafeHandles; using System.Text; using System.Threading.Channels;
namespace SydeTor.Abstractions.Processes;
public sealed class WindowsPseudoConsole : IDisposable {
    readonly SafeFileHandle _thread;
    readonly ChildProcessLifetimeContainment _containment;
    readonly Task _writer,_reader; nint _console;
    bool _closing; readonly object _gate = new();
    /// <summary>
    /// Holds at most 16 pending writes; WriteAsync fails rather than waits when the channel is
    /// full.
    /// </summary>
    readonly Channel<Input> _input = Channel.CreateBounded<Input>(new BoundedChannelOptions(16) { SingleReader = true });
    public bool OutputIncomplete{get;private set;}
    public Process Process{get;}
    /// <summary>
    /// Requires Windows 10 build 17763 or later, running as an x64 process.
    /// </summary>
    public static bool IsSupported => OperatingSystem.IsWindowsVersionAtLeast(10,0,17763) && RuntimeInformation.ProcessArchitecture==Architecture.X64;
    [DllImport("kernel32",SetLastError=true)] static extern bool CreatePipe(out SafeFileHandle read,out SafeFileHandle write,nint attributes,int size);
    [DllImport("kernel32")] static extern int CreatePseudoConsole(int size,SafeFileHandle input,SafeFileHandle output,int flags,out nint console);
    [DllImport("kernel32")] static extern int ResizePseudoConsole(nint console,int size);
    [DllImport("kernel32")] static extern void ClosePseudoConsole(nint console);
    /// <summary>
    /// The writer task starts here, so input can be queued as soon as the object exists, even
    /// before Resume.
    /// </summary>
    WindowsPseudoConsole(nint console,Process process,SafeFileHandle thread,ChildProcessLifetimeContainment containment,FileStream input,Task reader){
        _console=console;Process=process;_thread=thread;_containment=containment;_reader=reader;
        _writer=Task.Factory.StartNew(() => WriteInput(input), default, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
    public static void CheckSize(int columns,int rows){ if(columns<2||columns>500||rows<2||rows>300) throw new ArgumentOutOfRangeException(nameof(columns),"Terminal size must be 2–500 columns by 2–300 rows."); }
    public static WindowsPseudoConsole CreateSuspended(ProcessStartInfo start,string workloadKey,int columns,int rows,Action<byte[],int> output,ILogger? logger=null){
        if(!IsSupported) throw new PlatformNotSupportedException("Interactive terminals require Windows x64 with pseudoconsole support.");
        CheckSize(columns,rows);
        if(!Path.IsPathFullyQualified(start.FileName)||!Path.IsPathFullyQualified(start.WorkingDirectory))throw new ArgumentException("The executable and working folder must have absolute paths.");
        var workload=ChildProcessLifetimeContainment.NormalizeWorkloadKey(workloadKey); var job=ChildProcessLifetimeContainment.CreateKillOnCloseJob();
        nint console=0;FileStream? reader=null,writer=null;SafeFileHandle? thread=null;Process? child=null;ChildProcessLifetimeContainment? contained=null;Task? pump=null;
        try{
            Check(CreatePipe(out var input,out var hostWrite,0,0));
            using var pseudoInput=input;writer=new FileStream(hostWrite,FileAccess.Write,1,false);
            Check(CreatePipe(out var hostRead,out var consoleOutput,0,0));
            using var pseudoOutput=consoleOutput;reader=new FileStream(hostRead,FileAccess.Read,1,false);var outputStream=reader;
            // The pump ends when a read returns 0, which happens after the console is closed, and
            // it disposes the read stream itself.
            pump=Task.Factory.StartNew(() => {using(outputStream){var buffer=new byte[8192];int n;while((n=outputStream.Read(buffer))!=0)output(buffer,n);}},default,TaskCreationOptions.LongRunning,TaskScheduler.Default);
            Marshal.ThrowExceptionForHR(CreatePseudoConsole(Size(columns,rows),pseudoInput,pseudoOutput,0,out console));
            var child0=WindowsSuspendedProcess.Create(job,start,console);
            // The process handle is only needed until Process.GetProcessById succeeds, but the
            // thread handle is kept for Resume.
            using var t=new SafeFileHandle(child0.Process,true);thread=new SafeFileHandle(child0.Thread,true);
            child=Process.GetProcessById(child0.ProcessId);
            contained=ChildProcessLifetimeContainment.Register(child,workload,job,logger,start.FileName);
            return new WindowsPseudoConsole(console,child,thread,contained,writer,pump);
        }catch{contained?.Dispose();job.Dispose();child?.Dispose();thread?.Dispose();writer?.Dispose();if(console!=0)ClosePseudoConsole(console);if(pump!=null)pump.GetAwaiter().GetResult();else reader?.Dispose();throw;}
    }
    /// <summary>
    /// Resume can run only once, because the thread handle is disposed after a successful resume
    /// and a second call throws ObjectDisposedException.
    /// </summary>
    public void Resume(){ lock(_gate){ObjectDisposedException.ThrowIf(_closing||_thread.IsClosed,this);Check(WindowsSuspendedProcess.ResumeThread(_thread)!=uint.MaxValue);_thread.Dispose();}}
    /// <summary>
    /// The returned task completes only after the bytes have been written to the pipe, or is
    /// canceled or failed by WriteInput.
    /// </summary>
    public Task WriteAsync(byte[] bytes,CancellationToken ct){
        ct.ThrowIfCancellationRequested();
        if(bytes.Length is 0 or >16_384)throw new ArgumentOutOfRangeException(nameof(bytes));
        var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The bytes are copied, so the caller may reuse its array.
        if(!_input.Writer.TryWrite(new(bytes.ToArray(),ct,completion))) throw new InvalidOperationException("Terminal input is full or this session has closed.");
        return completion.Task;
    }
    /// <summary>
    /// An IOException fails that item and ends the loop. The finally block then completes the
    /// channel and fails every input still queued.
    /// </summary>
    void WriteInput(FileStream stream){
        using(stream)
        try{
            while(true){
                while(_input.Reader.TryRead(out var input)){
                    if(input.Cancellation.IsCancellationRequested){input.Written.TrySetCanceled(input.Cancellation);continue;}
                    try{stream.Write(input.Bytes);input.Written.TrySetResult();}
                    catch(IOException ex){input.Written.TrySetException(ex);return;}
                }
                // This returns false once the writer is completed by Dispose or the finally block,
                // which ends the task.
                if(!_input.Reader.WaitToReadAsync().AsTask().GetAwaiter().GetResult()) return;
            }
        }finally{_input.Writer.TryComplete();while(_input.Reader.TryRead(out var pending))pending.Written.TrySetException(new InvalidOperationException("The terminal closed before accepting input."));}
    }
    public void Resize(int columns,int rows){CheckSize(columns,rows);lock(_gate){ObjectDisposedException.ThrowIf(_closing,this);Marshal.ThrowExceptionForHR(ResizePseudoConsole(_console,Size(columns,rows)));}}
    /// <summary>
    /// Work under the lock only marks the session as closing; the blocking waits happen outside the
    /// lock.
    /// </summary>
    public void Dispose(){nint console;lock(_gate){console=_console;if(console==0)return;_closing=true;_input.Writer.TryComplete();_containment.Dispose();_console=0;}
        _thread.Dispose();ClosePseudoConsole(console);
        // Any failure from the pump or the writer marks OutputIncomplete instead of being thrown
        // from Dispose.
        try{Task.WhenAll(_reader,_writer).GetAwaiter().GetResult();}catch(Exception){OutputIncomplete=true;}finally{Process.Dispose();}
    }
    /// <summary>
    /// Packs the columns into the low 16 bits and the rows into the high 16 bits, so 80×24 gives 80
    /// | (24&lt;&lt;16) = 1572944.
    /// </summary>
    static int Size(int columns,int rows)=>columns|(rows<<16);
    static void Check(bool success){if(!success)throw new Win32Exception(Marshal.GetLastWin32Error());}
    private sealed record Input(byte[] Bytes, CancellationToken Cancellation, TaskCompletionSource Written);
}
