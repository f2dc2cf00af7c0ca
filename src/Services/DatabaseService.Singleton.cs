/*
 * Builds the shared DatabaseService. It reads the database folder from the application settings
 * and creates that folder if it is missing. It then constructs the service, awaits its database
 * setup and returns the stored instance.
 */
using System.IO;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CyroTec.Models;
using CyroTec.Data;
using MimeKit;
using System.ComponentModel.Design;
using System.CodeDom;
using System;

namespace CyroTec.Services
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Each call to CreateDatabaseServiceObject overwrites this field. It is assigned before
        /// EnsureDatabaseAsync is awaited, so it already holds the new object while setup runs.
        /// </summary>
        private static DatabaseService? _instance;

        #region Singleton

        public static async Task<DatabaseService> CreateDatabaseServiceObject()
            {
                var settings = Application.Instance.Settings;
                string folderPath = settings.DatabaseFolderPath;

                if (!System.IO.Directory.Exists(folderPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(folderPath);
                        System.Diagnostics.Debug.WriteLine($"[DatabaseService.CreateDatabaseServiceObject] Created missing folder: {folderPath}");
                    }
                    catch (Exception ex)
                    {
                        // A failure to create the folder is rethrown with the path in the message
                        // and the original exception as the inner exception. In that case no
                        // service object is built.
                        throw new InvalidOperationException($"Failed to create database folder '{folderPath}'.", ex);
                    }
                }

                _instance = new DatabaseService();
                await _instance.EnsureDatabaseAsync();
                return _instance;
            }

        #endregion Singlton
    }
}
