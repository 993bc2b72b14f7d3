/*
 * Plain data shapes for rolling back a release install: an input carrying only the install id, a
 * context holding related entities, log details and a maintenance marker, a result naming the
 * rollback target, and string error codes whose Description text explains each refusal.
 */
using System;
using CRUD.Models.Contour;
using CRUD.Models.Project;
using CRUD.Models.Release;
using CRUD.Models.ReleaseInstall;
using CRUD.Models.Server;
using CRUD.Models.Snapshot;

namespace ELTATIX.Sources.PROCESS
{
	public class HubReleasesRollbackInitObject
	{
		public long InstallId { get; set; }
	}

	/// <summary>
	/// Every property starts null or zero until something sets it.
	/// </summary>
	public class HubReleasesRollbackContext
	{
		public ReleaseInstallEntity Install { get; set; }
		public ReleaseEntity        Release { get; set; }
		public ContourEntity        Contour { get; set; }
		public ServerEntity         Server  { get; set; }
		public ProjectEntity        Project { get; set; }
		public SnapshotEntity       Snapshot{ get; set; }
		public string               ContourTag { get; set; }
		public long                 OperationId { get; set; }

		public string LogName { get; set; }
		public string LogFile { get; set; }
		public string LogTail { get; set; }

		public string    MaintenanceSectionId { get; set; }
		public DateTime? MaintenanceStamp     { get; set; }
	}

	public class HubReleasesRollbackProcessResult
	{
		public long   InstallId { get; set; }
		public string RolledBackTo { get; set; }
		public long   OperationId { get; set; }
	}

	public class HubReleasesRollbackErrors
	{
		/// <summary>
		/// Each code's value is its own member name, through nameof.
		/// </summary>
		[System.ComponentModel.Description("Установки нет — удалена или ссылка устарела")]
		public const string InstallNotFound = nameof(InstallNotFound);

		/// <summary>
		/// Its description says only installs in phase1_done, failed or aborted state qualify, and
		/// a running install must be aborted first.
		/// </summary>
		[System.ComponentModel.Description("Откатываются установки phase1_done, failed или aborted; идущую — сначала прервать")]
		public const string InstallNotRollbackable = nameof(InstallNotRollbackable);

		/// <summary>
		/// NoRollbackPoint is for an install that never reached a snapshot, while SnapshotMissing
		/// is for a snapshot that is absent or not ready.
		/// </summary>
		[System.ComponentModel.Description("Установка не дошла до снапшота — точки отката нет")]
		public const string NoRollbackPoint = nameof(NoRollbackPoint);

		[System.ComponentModel.Description("Снапшота отката нет или он не ready")]
		public const string SnapshotMissing = nameof(SnapshotMissing);
	}
}
