/*
 * Carries system-wide server counts, the connection alarm, restore-mode and upgrade flags, and
 * upgrade text as a protobuf-net contract, with ToString joining all nine values with commas.
 */
using ProtoBuf;

namespace BrasaDex.Objects {
	[ProtoContract]
	public class SystemState {

		[ProtoMember((1))]		public long ServerCount { get; set; }
		[ProtoMember((2))]		public long MonitoredServerCount { get; set; }
		[ProtoMember((3))]		public long ConnectedServerCount { get; set; }
		[ProtoMember((4))]		public bool ConnectionAlarmIsEnabled { get; set; }
		[ProtoMember((5))]		public bool RestoreModeActive { get; set; }
		[ProtoMember((6))]		public bool UpgradeAvailable { get; set; }
		[ProtoMember((7))]		public string UpgradeVersion { get; set; }
		[ProtoMember((8))]		public string UpgradeDescription { get; set; }
		/// <summary>
		/// No member uses tag 9, so this one is read and written under tag 10.
		/// </summary>
		[ProtoMember((10))]		public string UpgradeAdditionalInfo { get; set; }
		public override string ToString() {
			return string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}", ServerCount, MonitoredServerCount, ConnectedServerCount, ConnectionAlarmIsEnabled, RestoreModeActive, UpgradeAvailable, UpgradeVersion, UpgradeDescription, UpgradeAdditionalInfo);
		}
	}
}
