using System.Collections.Concurrent;
using NAudio.Wave;

namespace AX;

/// 
/// 把 PCM 喂给后台线程写 wav。音频回调绝不碰盘，也绝不等磁盘：盘卡顿时只让队列堆积。
/// 
public sealed class WavSink:IDisposable
{
	private readonly BlockingCollection<(byte[] buf,int len)> _queue=new();
	private readonly FileStream _file;
	private readonly long _dataStart;
	private readonly Thread _thread;
	// Drain's writes and Dispose's header patch take turns on _file.
	private readonly object _gate=new();
	private long _written;

	public WaveFormat WaveFormat { get; }
	public long Length { get; private set; }
	public Exception? Failure { get; private set; }

	public WavSink(string path,WaveFormat format)
	{
		WaveFormat=format;
		_file=new FileStream(path,FileMode.Create,FileAccess.Write,FileShare.Read,1<<16);
		using var w=new BinaryWriter(_file,System.Text.Encoding.ASCII,leaveOpen: true);
		w.Write("RIFF"u8); w.Write(0u); w.Write("WAVE"u8);
		w.Write("fmt "u8); format.Serialize(w);
		w.Write("data"u8); w.Write(0u);
		w.Flush();
		_dataStart=_file.Position;
		_thread=new Thread(Drain) { IsBackground=true,Name="AX wav writer" };
		_thread.Start();
	}

	public void Write(byte[] buffer,int offset,int count)
	{
		// After Dispose has begun, later calls are dropped silently rather than throwing from the
		// audio callback.
		if(count<=0||_queue.IsAddingCompleted) return;
		// The caller may reuse its buffer, so the bytes are copied into a pooled array that Drain
		// returns after writing.
		var copy=System.Buffers.ArrayPool<byte>.Shared.Rent(count);
		Buffer.BlockCopy(buffer,offset,copy,0,count);
		try { _queue.Add((copy,count)); }
		catch(InvalidOperationException) { System.Buffers.ArrayPool<byte>.Shared.Return(copy); return; }
		// Length counts bytes accepted into the queue, not bytes already on disk.
		Length+=count;
	}

	private void Drain()
	{
		foreach(var (buf,len) in _queue.GetConsumingEnumerable()) {
			try {
				// After the first write failure, further buffers are drained and returned without
				// touching the file.
				if(Failure==null) {
					lock(_gate) {
						_file.Write(buf,0,len);
						_written+=len;
					}
				}
			} catch(Exception ex) when(ex is IOException or ObjectDisposedException or UnauthorizedAccessException) {
				Failure=ex;
			} finally {
				System.Buffers.ArrayPool<byte>.Shared.Return(buf);
			}
		}
	}

	public void Dispose()
	{
		if(_queue.IsAddingCompleted) return; // 已经收过尾
		_queue.CompleteAdding();
		// If the writer thread has not finished within 15 seconds, the sizes below reflect only
		// the bytes written so far; its later writes find the file closed and are dropped.
		var done=_thread.Join(TimeSpan.FromSeconds(15));
		// header 回填失败（磁盘满）必须被吞，不让 IOException 穿出停止路径
		lock(_gate) try {
			using var h=new BinaryWriter(_file,System.Text.Encoding.ASCII,leaveOpen: true);
			h.Flush();
			var c=Interlocked.Read(ref _written);
			// RIFF size counts everything after its own 8-byte prefix, so it is the header length
			// minus 8 plus the data bytes, capped at the 32-bit limit.
			_file.Position=4; h.Write((uint)Math.Min(uint.MaxValue,_dataStart-8+c));
			// The data chunk's size field sits in the 4 bytes just before _dataStart.
			_file.Position=_dataStart-4; h.Write((uint)Math.Min(uint.MaxValue,c));
			h.Flush();
		} catch(Exception ex) when(ex is IOException or ObjectDisposedException) {
			// 磁盘满/卷卸了——wav 已不完整，这里别再抛
		} finally {
			_file.Dispose();
			if(done) _queue.Dispose(); // 线程退了才释放，否则它可能正在 GetConsumingEnumerable
		}
	}
}
