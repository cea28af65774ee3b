using System.Runtime.InteropServices;

namespace FenlaRex.Helpers;

/// <summary>16 位 PCM 的公共运算：饱和截断与字节缓冲按样本读取。</summary>
internal static class PcmMath
{
    /// <summary>混音累加值饱和到 short 范围，防止溢出回绕。</summary>
    public static short Clamp16(int value) =>
        (short)Math.Clamp(value, short.MinValue, short.MaxValue);

    /// <summary>把字节缓冲的前 byteLength 字节视作 Int16 样本（末尾不足一个样本的字节忽略）。</summary>
    public static ReadOnlySpan<short> AsSamples(byte[] data, int byteLength) =>
        MemoryMarshal.Cast<byte, short>(data.AsSpan(0, byteLength & ~1));
}
