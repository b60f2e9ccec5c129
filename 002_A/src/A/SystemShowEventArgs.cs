/*
 * Defines three plain data holders: SystemInfo for a server's identity, clock and time-zone
 * settings; SiteInfo for a site's name, address and port; and UserInfo for one user's server,
 * names, extension, admin flag, time and queue memberships. None has logic beyond its properties,
 * and each constructor leaves all members at their defaults.
 */
using System;
using System.Collections.Generic;

namespace A
{
  public sealed class SystemInfo
  {
    private string name;
    private string model;
    private string version;

    private long extensionCount;
    private DateTime utcTime;

    private string localTimeZone;
    private string displayNameTz;
    /// <summary>
    /// Stored as int, unlike the long counts and ids in this file.
    /// </summary>
    private int offsetTz;
    private bool allowedTz;

    private string mac;

    public SystemInfo()
    {
    }

    public string NAME { get { return name; } set { name = value; } }
    public string MODEL { get { return model; } set { model = value; } }
    public string VERSION { get { return version; } set { version = value; } }

    public long EXTENSION_COUNT { get { return extensionCount; } set { extensionCount = value; } }
    public DateTime UTC_TIME { get { return utcTime; } set { utcTime = value; } }

    public string LOCAL_TIME_ZONE { get { return localTimeZone; } set { localTimeZone = value; } }
    public string DISPLAY_NAME_TZ { get { return displayNameTz; } set { displayNameTz = value; } }
    public int OFF_SET_TZ { get { return offsetTz; } set { offsetTz = value; } }
    public bool ALLOWED_TZ { get { return allowedTz; } set { allowedTz = value; } }

    public string MAC { get { return mac; } set { mac = value; } }
  }

  public sealed class SiteInfo
  {
    private string siteName;
    private string address;
    private long port;

    /// <summary>
    /// PORT stays 0 and the strings stay null until they are set.
    /// </summary>
    public SiteInfo()
    {
    }

    public string SITE_NAME { get { return siteName; } set { siteName = value; } }
    public string ADDRESS { get { return address; } set { address = value; } }
    public long PORT { get { return port; } set { port = value; } }
  }

  public sealed class UserInfo
  {
    /// <summary>
    /// A public field with no initializer, so it is null until a caller assigns a set. Check for
    /// null before reading it or adding to it.
    /// </summary>
    public HashSet<long> QueueIds;

    private long serverId;
    private string userName;
    private string displayName;
    private string extension;

    private bool isAdmin;

    private DateTime time;

    /// <summary>
    /// Leaves all members at their defaults: QueueIds and the strings null, IS_ADMIN false, and
    /// TIME DateTime.MinValue.
    /// </summary>
    public UserInfo()
    {
    }

    public long FENSATIX_SERVER_ID { get { return serverId; } set { serverId = value; } }
    public string USER_NAME { get { return userName; } set { userName = value; } }
    public string DISPLAY_NAME { get { return displayName; } set { displayName = value; } }
    public string EXTENSION { get { return extension; } set { extension = value; } }
    public bool IS_ADMIN { get { return isAdmin; } set { isAdmin = value; } }
    public DateTime TIME { get { return time; } set { time = value; } }
  }
}
