/*
 * Finds a proof-of-work counter for a login or signup challenge. After validating the challenge,
 * it hashes a fixed prefix plus each counter from 0 to 65535 with SHA-256 and returns the first
 * whose hash starts with 12 zero bits.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LanneVo.Windows {
    internal static class NativeLoginProof {
        internal static int Solve(string id, string nonce, string action, long difficulty, long expires, double started, Func<double> clock, CancellationToken cancellation) {
            if (id == null || id.Length != 32 || !NativeLibraryAuthority.Opaque(nonce) || (action != "login" && action != "signup") || difficulty != 12 || expires < 1 || expires > 120) throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
            foreach (char character in id) if ((character < '0' || character > '9') && (character < 'a' || character > 'f')) throw NativeLibraryAuthority.Failure(NativeLibraryError.InvalidResponse);
            // The deadline is capped at five seconds, e.g. expires 120 gives started + 5.
            double end = Math.Min(started + expires, started + 5);
            double previous = started;
            Action observe = delegate {
                cancellation.ThrowIfCancellationRequested();
                double now = clock();
                // Cancellation, a non-finite clock, a clock running backwards or reaching the
                // deadline all end the search.
                if (double.IsNaN(now) || double.IsInfinity(now) || now < previous || now >= end) throw NativeLibraryAuthority.Failure(NativeLibraryError.Timeout);
                previous = now;
            };
            observe();
            string prefix = "LANNEVO-POW-v1\n" + id + "\n" + nonce + "\n" + action + "\n";
            using (SHA256 digest = SHA256.Create()) for (int guess = 0; guess <= 65535; guess++) {
                // Samples the clock every 128 guesses.
                if ((guess & 127) == 0) observe();
                byte[] hash = digest.ComputeHash(Encoding.ASCII.GetBytes(prefix + guess.ToString(CultureInfo.InvariantCulture)));
                // A zero first byte plus a second byte below 16 is 8 + 4 zero bits, matching the
                // required difficulty of 12.
                if (hash[0] == 0 && hash[1] < 16) {
                    observe();
                    return guess;
                }
            }
            throw NativeLibraryAuthority.Failure(NativeLibraryError.Timeout);
        }
    }
}
