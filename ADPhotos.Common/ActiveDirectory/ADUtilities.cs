/*
 * Reads and writes directory photos over LDAP. Both public methods open a new connection with
 * Connect, search the subtree under the base built from the dotted domain with Search, and
 * disconnect in a finally block, so a failed bind or search still closes the connection. SetPhoto
 * replaces the photo attribute of the first match. SavePhotosForWizard lists every object of the
 * class with the exported properties and the photo, and hands that list to
 * ImageExtensions.ExportPhotos, which writes the files, counts and logs. Each photo is taken from
 * an entry already fetched, so its lambda still works after the connection is closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ADPhotos.Common.Imaging;
using ADPhotos.Common.Logging;
using ADPhotos.Common.Model;
using Novell.Directory.Ldap;

namespace ADPhotos.Common.ActiveDirectory
{
    public static class ADUtilities
    {
        // domainServer is "host" or "host:port".
        private static void Connect(LdapConnection connection, string userName, string password, string domainServer)
        {
            // With no colon the whole string is the host and the port is the standard LDAP port
            // 389; "dc1:636" gives host dc1 and port 636. A non-numeric port makes int.Parse throw
            // before anything connects, and Bind runs only after Connect.
            string[] hostPort = domainServer.Split(':');
            connection.Connect(hostPort[0], hostPort.Length > 1 ? int.Parse(hostPort[1]) : 389);
            connection.Bind(userName, password);
        }

        private static LdapSearchResults Search(LdapConnection connection, string domain, string filter, string[] attributes)
        {
            // The dotted domain becomes the search base, e.g. "example.local" gives
            // "DC=example,DC=local", and SCOPE_SUB covers the whole subtree under it. The final
            // false asks for attribute values, not just their names.
            return connection.Search(string.Join(",", domain.Split('.').Select(dc => "DC=" + dc)), LdapConnection.SCOPE_SUB,
                filter, attributes, false);
        }

        /// <summary>Replaces the photo of the one object of the class whose sAMAccountName or cn is the account.</summary>
        public static void SetPhoto(string userName, string password, string domainServer, string domain, string account,
            ObjectClass objectClass, PhotoProperty photoProperty, byte[] photo)
        {
            var connection = new LdapConnection();
            try
            {
                Connect(connection, userName, password, domainServer);
                // The account may match either sAMAccountName or cn. The enum name is lower-cased
                // to the LDAP class, e.g. User becomes "user".
                LdapSearchResults results = Search(connection, domain, string.Format("(&(objectClass={0})(|(sAMAccountName={1})(cn={1})))",
                    objectClass.ToString().ToLower(), account), new[] { "cn" });
                // With no match this throws "Object X not found"; with several matches only the
                // first is modified.
                if (!results.hasMore())
                    throw new Exception(string.Format("Object {0} not found", account));
                // REPLACE overwrites every existing value of the photo attribute. The LDAP library
                // takes signed bytes, so each byte is cast with its bits kept, e.g. 255 becomes
                // -1.
                connection.Modify(results.next().DN, new LdapModification(LdapModification.REPLACE,
                    new LdapAttribute(photoProperty.ToString(), Array.ConvertAll(photo, b => (sbyte)b))));
            }
            finally
            {
                connection.Disconnect();
            }
        }

        public static string SavePhotosForWizard(string userName, string password, string domainServer, string domain,
            string[] propToExport, ObjectClass objectClass, PhotoProperty photoProperty, string fileType,
            BackgroundWorker worker, string folderPath, out int processedCount, out int exportedPhotosCount,
            out int objWithoutPhotosCount, out int errorsCount, Logs logs)
        {
            return ImageExtensions.ExportPhotos(() =>
            {
                var connection = new LdapConnection();
                try
                {
                    Connect(connection, userName, password, domainServer);
                    // The photo attribute is requested together with the exported properties, so a
                    // single search fetches everything the export needs.
                    LdapSearchResults results = Search(connection, domain, "(objectClass=" + objectClass.ToString().ToLower() + ")",
                        propToExport.Concat(new[] { photoProperty.ToString() }).ToArray());
                    var objects = new List<Tuple<string, Func<byte[]>>>();
                    while (results.hasMore())
                    {
                        LdapEntry entry = results.next();
                        LdapAttribute photo = entry.getAttribute(photoProperty.ToString());
                        // The name joins the exported property values with "_"; a property the
                        // entry lacks gives null, which string.Join writes as empty. The photo is
                        // converted back to unsigned bytes only when ExportPhotos calls the
                        // lambda, and a missing photo attribute yields null, which is counted as
                        // without photo.
                        objects.Add(Tuple.Create<string, Func<byte[]>>(string.Join("_", propToExport.Select(p => entry.getAttribute(p)?.StringValue)),
                            () => photo == null ? null : Array.ConvertAll(photo.ByteValue, b => (byte)b)));
                    }
                    return objects;
                }
                finally
                {
                    connection.Disconnect();
                }
            }, fileType, worker, folderPath, out processedCount, out exportedPhotosCount, out objWithoutPhotosCount,
                out errorsCount, logs);
        }
    }
}
