/*
 * Asynchronous capture contract that takes a mode and a WPF owner window and returns bytes or
 * null.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Ralberel.Windows.Services;

public interface ICaptureService
{
    Task<byte[]?> CaptureAsync(CaptureMode mode, Window owner, CancellationToken ct = default);
}
