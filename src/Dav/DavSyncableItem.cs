/*
 * Represents a file or folder found on a WebDAV server. The constructor takes the file name from
 * the last segment of the URL unless one is given. It finds the relative path by removing the root
 * path from the front of the full path.
 */
using System;

namespace TwoWaySync.Dav
{
    public class DavSyncableItem : SyncableItem
    {
        public string ETag;

        internal DavSyncableItem(DavManager manager, bool isMissing, bool isFile, bool isFolder, string fullPath,
            string rootPath, string fileName = null)
        {
            _manager = manager;
            _isMissing = isMissing;
            _isFile = isFile;
            _isFolder = isFolder;
            _fullPath = fullPath;
            FileName = fileName ?? GetFileNameFromUrl(fullPath);
            _rootPath = rootPath;

            // If the full path does not start with the root path, the root is unescaped and
            // compared again. The stored _rootPath keeps the value as it was passed in. For
            // example, root "/dav/My%20Docs" and full path "/dav/My Docs/a.txt" give "a.txt". If
            // neither form matches, the relative path is empty.
            if (!fullPath.StartsWith(rootPath))
                rootPath = Uri.UnescapeDataString(rootPath);

            if (fullPath.StartsWith(rootPath))
            {
                _relativePath = fullPath.Substring(rootPath.Length).Trim('/');
            }
            else
            {
                _relativePath = string.Empty;
            }
        }

        /// <summary>
        /// Trims outer slashes, keeps the text after the last '/', and unescapes it, so
        /// "/dav/a%20b/" gives "a b".
        /// </summary>
        private string GetFileNameFromUrl(string url)
        {
            url = url.Trim('/');
            int pos = url.LastIndexOf('/');
            if (pos > -1)
                url = url.Substring(pos + 1);

            return Uri.UnescapeDataString(url);
        }
    }
}
