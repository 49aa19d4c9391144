using System.Runtime.InteropServices;

namespace OscillationDetection.ComLib;

/// <summary>
/// The FFTW library (double precision, libfftw3.so.3 of Debian's libfftw3-double3).
/// FFTW's planner and cleanup are not thread-safe, and a cleanup undoes every plan: the lock is
/// taken when a plan is made and released by <see cref="cleanup"/>, so one transform runs at a time.
/// </summary>
internal static class FFTW64
{
    private const string Library = "libfftw3.so.3";
    private static readonly object s_lock = new();

    [DllImport(Library, EntryPoint = "fftw_malloc")]
    public static extern IntPtr malloc(nint bytes);

    [DllImport(Library, EntryPoint = "fftw_free")]
    public static extern void free(IntPtr memory);

    [DllImport(Library, EntryPoint = "fftw_execute")]
    public static extern void execute(IntPtr plan);

    [DllImport(Library, EntryPoint = "fftw_destroy_plan")]
    public static extern void destroy_plan(IntPtr plan);

    [DllImport(Library, EntryPoint = "fftw_plan_dft_1d")]
    private static extern IntPtr plan_dft_1d(int n, IntPtr input, IntPtr output, FFTWDirection direction, FFTWFlags flags);

    [DllImport(Library, EntryPoint = "fftw_cleanup")]
    private static extern void fftw_cleanup();

    /// <summary>
    /// Plans a complex transform of <paramref name="n"/> points (interleaved re/im doubles).
    /// </summary>
    public static IntPtr dft_1d(int n, IntPtr input, IntPtr output, FFTWDirection direction, FFTWFlags flags)
    {
        Monitor.Enter(s_lock);
        return plan_dft_1d(n, input, output, direction, flags);
    }

    /// <summary>
    /// Frees FFTW's planner data and ends the transform begun by <see cref="dft_1d"/>.
    /// </summary>
    public static void cleanup()
    {
        fftw_cleanup();

        if (Monitor.IsEntered(s_lock))
            Monitor.Exit(s_lock);
    }
}
