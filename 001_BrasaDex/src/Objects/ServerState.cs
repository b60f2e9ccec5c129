/*
 * Holds a snapshot of one monitored server's identity, load counts, clock offset, feature-key
 * alarm thresholds and status, as a protobuf-net contract serialized by member tag. One
 * constructor seeds the identity fields from a FENSATIX_SERVER row and starts the state as Unknown
 * with both alarms off. The parameterless one gives empty defaults. A static helper turns a status
 * name stored as text into a localized label, and ToString flattens every field into one
 * comma-separated line.
 */
using ProtoBuf;
using System;
using Resources;

namespace BrasaDex.Objects {
	[ProtoContract]
	public class ServerState {

		/// <summary>
		/// Counts, time offset and thresholds are not copied from the row and stay at zero, and
		/// StatusName stays null.
		/// </summary>
		public ServerState(FENSATIX_SERVER server) {
			FENSATIX_SERVER_ID = server.FENSATIX_SERVER_ID;
			Model = server.MODEL;
			SiteName = server.SITE_NAME;
			Version = server.VERSION;
			Status = ServerStatus.Unknown;
			TimeOfStatus = DateTime.UtcNow;
			BaseFeatureKeyAlarmIsEnabled = false;
			ACDFeatureKeyAlarmIsEnabled = false;
		}

		/// <summary>
		/// StatusName stays null and both alarm flags keep their default of false.
		/// </summary>
		public ServerState() {
			FENSATIX_SERVER_ID = 0;
			Model = string.Empty;
			SiteName = string.Empty;
			Version = string.Empty;
			Status = ServerStatus.Unknown;
			TimeOfStatus = DateTime.UtcNow;
		}

		/// <summary>
		/// The ProtoMember numbers are the wire tags, and stored data is read back by tag, so a
		/// renumbered member would no longer match it.
		/// </summary>
		[ProtoMember((1))]		public long FENSATIX_SERVER_ID { get; set; }
		[ProtoMember((2))]		public ServerStatus Status { get; set; }
		[ProtoMember((3))]		public string Model { get; set; }
		[ProtoMember((4))]		public string SiteName { get; set; }
		[ProtoMember((5))]		public string Version { get; set; }
		[ProtoMember((6))]		public long LinesInUse { get; set; }
		[ProtoMember((7))]		public long UserCount { get; set; }
		[ProtoMember((8))]		public long QueueCount { get; set; }
		[ProtoMember((9))]		public TimeSpan TimeOffset { get; set; }
		[ProtoMember((10))]		public bool BaseFeatureKeyAlarmIsEnabled { get; set; }
		[ProtoMember((11))]		public long BaseFeatureKeyThresholdLower { get; set; }
		[ProtoMember((12))]		public long BaseFeatureKeyThresholdUpper { get; set; }
		[ProtoMember((13))]		public bool ACDFeatureKeyAlarmIsEnabled { get; set; }
		[ProtoMember((14))]		public long ACDFeatureKeyThresholdLower { get; set; }
		[ProtoMember((15))]		public long ACDFeatureKeyThresholdUpper { get; set; }
		[ProtoMember((16))]		public DateTime TimeOfStatus { get; set; }
		[ProtoMember((17))]		public string StatusName { get; set; }
		/// <summary>
		/// Matches the text against the enum member names, so "ProcessingHistory" yields the
		/// Processing_History resource. Any other text, including null or a name in different case,
		/// falls to the Error label.
		/// </summary>
		public static string ServerStatusToDisplayString(string historicalField) {
			switch( historicalField ) {
				case nameof(ServerStatus.Unknown): return Resources.Resources.Unknown;
				case nameof(ServerStatus.Enabled): return Resources.Resources.Enabled;
				case nameof(ServerStatus.Disabled): return Resources.Resources.Disabled;
				case nameof(ServerStatus.Discovered): return Resources.Resources.Discovered;
				case nameof(ServerStatus.Disconnected): return Resources.Resources.Disconnected;
				case nameof(ServerStatus.Initializing): return Resources.Resources.Initializing;
				case nameof(ServerStatus.InitializationFailed): return Resources.Resources.Initialization_Failed;
				case nameof(ServerStatus.InitializationRevoked): return Resources.Resources.Initialization_Revoked;
				case nameof(ServerStatus.ProcessingHistory): return Resources.Resources.Processing_History;
				case nameof(ServerStatus.Connected): return Resources.Resources.Connected;
				default: return Resources.Resources.Error;
			}
		}
		public override string ToString() {
			// TimeOffset is printed as total milliseconds with N0, so 1500.6 ms shows as 1,501
			// under an English culture.
			return string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8:N0}, {9}, {10}, {11}, {12}, {13}, {14}, {15}, {16}", FENSATIX_SERVER_ID, Status.ToString(), Model, SiteName, Version, LinesInUse, UserCount, QueueCount, TimeOffset.TotalMilliseconds, BaseFeatureKeyAlarmIsEnabled.ToString(), BaseFeatureKeyThresholdLower, BaseFeatureKeyThresholdUpper, ACDFeatureKeyAlarmIsEnabled.ToString(), ACDFeatureKeyThresholdLower, ACDFeatureKeyThresholdUpper, TimeOfStatus, StatusName);
		}
	}
}
