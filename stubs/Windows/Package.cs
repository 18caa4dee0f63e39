// Stand-in for Windows.ApplicationModel.Package (the app's package identity). By default the
// process runs as an unpackaged desktop app, so Package.Current throws as it does on Windows;
// only a test's own call (StoreStandIn.Packaged) gives it a package.
using System;
using Windows.Services.Store;

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        private static readonly Package current = new Package();

        private Package()
        {
        }

        public static Package Current
        {
            get
            {
                if (!StoreStandIn.Packaged)
                    throw new InvalidOperationException("The process has no package identity. (Exception from HRESULT: 0x80073D54)");
                return current;
            }
        }
    }
}
