/*
 * Serializes local maintenance across processes through an exclusively opened lock file, and the
 * returned open stream is the lock, so disposing it releases the lock. AcquireAsync repeats the
 * single attempt of TryAcquire until it succeeds, times out or is cancelled.
 */
namespace Garrobex.Runtime
{
    public static class RuntimeMaintenanceFile
    {
        public static IDisposable? TryAcquire(string? path = null)
        {
            path ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Garrobex", "runtime-maintenance.lock");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // FileShare.None makes any other open of the file fail with IOException, which is
                // returned as null.
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public static async Task<IDisposable> AcquireAsync(CancellationToken token)
        {
            // This allows about 300 one-second polls before TimeoutException.
            var deadline = DateTimeOffset.UtcNow.AddMinutes(5);
            while (DateTimeOffset.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                var acquired = TryAcquire();
                if (acquired is not null) return acquired;
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
            throw new TimeoutException("Outra manutencao local esta em andamento ou o bloqueio nao esta acessivel.");
        }
    }
}
