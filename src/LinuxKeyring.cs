/*
 * Keeps server passwords in the desktop secret service through libsecret, calling GLib, GIO and
 * GObject directly by native library name. Each operation builds a GLib hash table with one
 * attribute keyed to the server string in WithAttributes, then runs the libsecret call on a worker
 * thread with a GCancellable in Run. If the call has not finished within the timeout, the token
 * cancels the GCancellable and the caller gets the timed-out value; a missing native library
 * yields the unavailable value instead. TryRead also tells a secret service that isn't running
 * apart from one that simply has no entry.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RememberPassword
{
    internal sealed class LinuxKeyring : IPasswordStore
    {
        private const int TimeoutMilliseconds = 500;
        private const string AttributeName = "com.example.rememberpassword";
        private const string Secret = "libsecret-1.so.0";
        private const string Glib = "libglib-2.0.so.0";
        private const string Gio = "libgio-2.0.so.0";
        private const string GObject = "libgobject-2.0.so.0";

        [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr secret_password_lookupv_sync(IntPtr schema, IntPtr attributes, IntPtr cancellable, out IntPtr error);

        [DllImport(Secret, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int secret_password_storev_sync(IntPtr schema, IntPtr attributes, IntPtr collection, string label, string password, IntPtr cancellable, out IntPtr error);

        [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
        private static extern int secret_password_clearv_sync(IntPtr schema, IntPtr attributes, IntPtr cancellable, out IntPtr error);

        /// <summary>
        /// Frees the string returned by the lookup call.
        /// </summary>
        [DllImport(Secret, CallingConvention = CallingConvention.Cdecl)]
        private static extern void secret_password_free(IntPtr password);

        [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr g_hash_table_new(IntPtr hash, IntPtr equal);

        [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)]
        private static extern int g_hash_table_insert(IntPtr table, IntPtr key, IntPtr value);

        [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void g_hash_table_unref(IntPtr table);

        [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void g_error_free(IntPtr error);

        [DllImport(Glib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void g_free(IntPtr memory);

        [DllImport(Gio, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr g_dbus_error_get_remote_error(IntPtr error);

        [DllImport(Gio, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr g_cancellable_new();

        [DllImport(Gio, CallingConvention = CallingConvention.Cdecl)]
        private static extern void g_cancellable_cancel(IntPtr cancellable);

        [DllImport(GObject, CallingConvention = CallingConvention.Cdecl)]
        private static extern void g_object_unref(IntPtr instance);

        private readonly Action<string> warn;

        internal LinuxKeyring(Action<string> warn)
        {
            this.warn = warn;
        }

        /// <summary>
        /// Passwords here are held by the keyring, not written to plain files.
        /// </summary>
        public bool IsPlaintext => false;

        /// <summary>
        /// Returns false when no session bus is set, when no secret service is running, or when the
        /// libraries can't be loaded, so callers can pick another store; true with a null password
        /// means the service answered without an entry, or the call timed out.
        /// </summary>
        internal bool TryRead(string server, out string password)
        {
            password = null;
            // With no session bus address set, the method reports unavailable without calling into
            // any native library.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")))
                return false;

            Lookup result = Run(cancellable => WithAttributes(server, attributes =>
            {
                IntPtr buffer = secret_password_lookupv_sync(IntPtr.Zero, attributes, cancellable, out IntPtr error);
                try
                {
                    // A D-Bus error naming an unknown service or a name with no owner means no
                    // keyring daemon is running, which counts as unavailable rather than a read
                    // failure.
                    if (IsMissingService(error))
                        return new Lookup(false, null);
                    if (error != IntPtr.Zero)
                        warn("Couldn't read the password from the Linux keyring.");
                    // The password is copied into managed memory here, before the finally block
                    // frees the native buffer; a zero buffer gives null.
                    return new Lookup(true, Marshal.PtrToStringAnsi(buffer));
                }
                finally
                {
                    if (error != IntPtr.Zero)
                        g_error_free(error);
                    if (buffer != IntPtr.Zero)
                        secret_password_free(buffer);
                }
            }), new Lookup(false, null), new Lookup(true, null));
            password = result.Password;
            return result.Available;
        }

        public string Read(string server)
        {
            TryRead(server, out string password);
            return password;
        }

        /// <summary>
        /// A timeout, a missing library and a zero result from libsecret all lead to the same
        /// warning; the GError is only freed.
        /// </summary>
        public void Save(string server, string password)
        {
            bool saved = Run(cancellable => WithAttributes(server, attributes =>
            {
                // A zero collection pointer makes libsecret store the item in the default
                // collection.
                int stored = secret_password_storev_sync(IntPtr.Zero, attributes, IntPtr.Zero, "Valheim server password", password, cancellable, out IntPtr error);
                if (error != IntPtr.Zero)
                    g_error_free(error);
                return stored != 0;
            }), false, false);
            if (!saved)
                warn("Couldn't save the password to the Linux keyring.");
        }

        /// <summary>
        /// Returns false and warns whenever libsecret reports nothing removed, which includes a
        /// server that had no stored password.
        /// </summary>
        public bool Forget(string server)
        {
            bool cleared = Run(cancellable => WithAttributes(server, attributes =>
            {
                int removed = secret_password_clearv_sync(IntPtr.Zero, attributes, cancellable, out IntPtr error);
                if (error != IntPtr.Zero)
                    g_error_free(error);
                return removed != 0;
            }), false, false);
            if (!cleared)
                warn("Couldn't remove the password from the Linux keyring.");
            return cleared;
        }

        private static bool IsMissingService(IntPtr error)
        {
            if (error == IntPtr.Zero)
                return false;
            // The remote error name is newly allocated, or null for errors that didn't come from
            // D-Bus, and is freed in the finally block.
            IntPtr remote = g_dbus_error_get_remote_error(error);
            try
            {
                string name = Marshal.PtrToStringAnsi(remote);
                return name == "org.freedesktop.DBus.Error.ServiceUnknown" || name == "org.freedesktop.DBus.Error.NameHasNoOwner";
            }
            finally
            {
                g_free(remote);
            }
        }

        /// <summary>
        /// Example: if a lookup blocks for 2 seconds, Wait gives up after the timeout,
        /// source.Cancel fires g_cancellable_cancel, and the caller returns timedOut without
        /// waiting for the worker.
        /// </summary>
        private T Run<T>(Func<IntPtr, T> operation, T unavailable, T timedOut)
        {
            using CancellationTokenSource source = new CancellationTokenSource();
            CancellationToken token = source.Token;
            Task<T> task = Task.Run(() =>
            {
                try
                {
                    IntPtr cancellable = g_cancellable_new();
                    try
                    {
                        using CancellationTokenRegistration _ = token.Register(() => g_cancellable_cancel(cancellable));
                        return operation(cancellable);
                    }
                    finally
                    {
                        g_object_unref(cancellable);
                    }
                }
                catch (Exception error) when (error is DllNotFoundException || error is EntryPointNotFoundException)
                {
                    return unavailable;
                }
            });
            if (!task.Wait(TimeoutMilliseconds))
            {
                source.Cancel();
                return timedOut;
            }
            return task.GetAwaiter().GetResult();
        }

        private static T WithAttributes<T>(string server, Func<IntPtr, T> operation)
        {
            // Null hash and equal functions make GLib compare keys by pointer; the table owns
            // neither key nor value, so both ANSI copies are freed here after it is released.
            IntPtr attributes = g_hash_table_new(IntPtr.Zero, IntPtr.Zero);
            IntPtr key = Marshal.StringToHGlobalAnsi(AttributeName);
            IntPtr value = Marshal.StringToHGlobalAnsi(server);
            try
            {
                g_hash_table_insert(attributes, key, value);
                return operation(attributes);
            }
            finally
            {
                g_hash_table_unref(attributes);
                Marshal.FreeHGlobal(value);
                Marshal.FreeHGlobal(key);
            }
        }

        /// <summary>
        /// Available says whether the keyring could be asked; Password may still be null when it is
        /// true.
        /// </summary>
        private readonly struct Lookup
        {
            internal readonly bool Available;
            internal readonly string Password;

            internal Lookup(bool available, string password)
            {
                Available = available;
                Password = password;
            }
        }
    }
}
