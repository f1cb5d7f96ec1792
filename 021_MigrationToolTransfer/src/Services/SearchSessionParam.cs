/*
 * Carries the callback receiving a result status and backup session info, plus the inherited
 * cancel flag.
 */
using CommonModel;
using DataMigration.NamedPipeProtocol;
using System;

namespace MigrationTool.Transfer.Services
{
    internal class SearchSessionParam : AsyncController
    {
        public Action<ResultStatus, BackupSessionInfo> OnBackupSessionFoundCallback { get; set; }
    }
}
