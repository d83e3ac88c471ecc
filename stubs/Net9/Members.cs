// Stands in for the .NET 9 members of string, StringBuilder, Path, SslStream and ReferenceEqualityComparer that Mono lacks.
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Text;

namespace System
{
    public static class Net9Members
    {
        extension(string s)
        {
            /// <summary>Every occurrence of oldValue, found with the given comparison, replaced by newValue.</summary>
            public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
            {
                if (oldValue.Length == 0) throw new ArgumentException("The string to replace is empty.", nameof(oldValue));
                var result = new StringBuilder();
                int at = 0, found;
                while ((found = s.IndexOf(oldValue, at, comparisonType)) >= 0)
                {
                    result.Append(s, at, found - at).Append(newValue);
                    at = found + oldValue.Length;
                }
                return at == 0 ? s : result.Append(s, at, s.Length - at).ToString();
            }
        }

        extension(StringBuilder builder)
        {
            /// <summary>Appends interpolated text, its holes formatted with the provider.</summary>
            public StringBuilder Append(IFormatProvider? provider, FormattableString text) =>
                builder.Append(text.ToString(provider));
        }

        extension(IO.Path)
        {
            /// <summary>A relative path resolved against a fully qualified base; a rooted path as it is.</summary>
            public static string GetFullPath(string path, string basePath)
            {
                if (!IO.Path.IsPathRooted(basePath)) throw new ArgumentException("The base path is not fully qualified.", nameof(basePath));
                return IO.Path.GetFullPath(IO.Path.Combine(basePath, path));
            }
        }

        extension(SslStream ssl)
        {
            /// <summary>The client handshake for options.TargetHost; cancelling closes the stream.</summary>
            public async Task AuthenticateAsClientAsync(SslClientAuthenticationOptions options, CancellationToken cancellationToken)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using (cancellationToken.Register(ssl.Dispose))
                    try { await ssl.AuthenticateAsClientAsync(options.TargetHost ?? "").ConfigureAwait(false); }
                    catch (Exception) when (cancellationToken.IsCancellationRequested) { throw new OperationCanceledException(cancellationToken); }
            }
        }
    }
}

namespace System.Net.Security
{
    public sealed class SslClientAuthenticationOptions
    {
        public string? TargetHost { get; set; }
    }
}

namespace System.Collections.Generic
{
    /// <summary>Compares objects by reference alone, whatever their Equals says.</summary>
    public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
    {
        private ReferenceEqualityComparer() { }
        public static ReferenceEqualityComparer Instance { get; } = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
