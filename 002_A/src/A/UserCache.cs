/*
 * Keeps an in-memory set of FENSATIX_USER rows, keyed by user name plus server id, in step with
 * the ExclusiveEntities database. Refresh reloads every active row. The Login, Logout and
 * FailLogin methods apply batches of UserInfo changes by writing each change to the database first
 * and then swapping the matching cache entry, after which the user id is passed to
 * RedisAccess.PublishFensatixUserID and, on most paths, to RefreshAccountLocations. Every access
 * to the set goes through one ReaderWriterLockSlim: lookups take the read lock and anything that
 * changes the set takes the write lock.
 */
using MelbeRa;
using BrasaDex;
using BrasaDex.DataAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace A
{
  public sealed class UserCache
  {
    /// <summary>
    /// Built with the default constructor, so recursive entry is not allowed. A method holding this
    /// lock must not call another method here that also takes it, or the second entry throws
    /// LockRecursionException.
    /// </summary>
    ReaderWriterLockSlim usersLock;
    /// <summary>
    /// Because of UserKeyComparer, the set holds at most one entry per user name and server id
    /// pair. Adding an equal element returns false and keeps the old object instead of replacing
    /// it.
    /// </summary>
    HashSet<FENSATIX_USER> users;

    public UserCache()
    {

      usersLock = new ReaderWriterLockSlim();
      users = new HashSet<FENSATIX_USER>(new UserKeyComparer());

      // Fills the cache before the object is handed out, so a database failure here surfaces as an
      // exception from the constructor.
      Refresh();

    }

    public void Refresh()
    {

      try
      {

        usersLock.EnterWriteLock();

        // Clearing and reloading under one write lock means readers never see the set half empty.
        // Only IS_ACTIVE rows are loaded, and if two of them share a name and server, the second
        // Add is ignored.
        users.Clear();

        using (var context = new ExclusiveEntities())
        {

          foreach (var user in from user in context.FENSATIX_USER
                               where user.IS_ACTIVE
                               select user)
          {

            users.Add(user);

          }

        }

      }
      finally
      {

        usersLock.ExitWriteLock();

      }

    }

    /// <summary>
    /// Catches and logs any failure by its message only. This is called while the write lock is
    /// held and after the database and cache are already updated, so an error here cannot undo that
    /// work or stop the rest of the batch.
    /// </summary>
    void RefreshAccountLocations(long userId)
    {

      try
      {

        using (var locations = new RenveTec.AuthValidationClient())
        {

          locations.SendUserId(userId);

        }

      }
      catch (Exception ex)
      {

        ErrorLog.LogInfo(@"RefreshFENSATIX_USERSBasedAccountLocations: {0}",
                         ex.Message);

      }

    }

    /// <summary>
    /// For each incoming user it updates the active database row when DISPLAY_NAME, EXTENSION or
    /// IS_ADMIN differ. With removeMissing, unknown users are queued for LoginUserToPBX, and cached
    /// users of serverId absent from the batch are deactivated. Without removeMissing, an unknown
    /// user throws, and users earlier in the batch stay saved.
    /// </summary>
    public void LogoutUserFromPBX(IEnumerable<UserInfo> changedUsers, bool removeMissing = false, long serverId = 0)
    {

      var pendingUsers = new List<UserInfo>();

      try
      {

        usersLock.EnterWriteLock();

        foreach (var changedUser in changedUsers)
        {

          using (var context = new ExclusiveEntities())
          {

            var modified = false;

            var activeUsers = from user in context.FENSATIX_USER
                              where user.FENSATIX_SERVER_ID == changedUser.FENSATIX_SERVER_ID &&
                                    user.USER_NAME == changedUser.USER_NAME
                                    && user.IS_ACTIVE
                              select user;

            if (activeUsers.Any())
            {

              // Single throws if more than one active row shares this name and server.
              var storedUser = activeUsers.Single();

              if (storedUser.DISPLAY_NAME != changedUser.DISPLAY_NAME)
              {

                storedUser.DISPLAY_NAME = changedUser.DISPLAY_NAME;

                modified = true;

              }

              if (storedUser.EXTENSION != changedUser.EXTENSION)
              {

                storedUser.EXTENSION = changedUser.EXTENSION;

                modified = true;

              }

              if (storedUser.IS_ADMIN != changedUser.IS_ADMIN)
              {

                storedUser.IS_ADMIN = changedUser.IS_ADMIN;

                modified = true;

              }

              // Writes nothing when all three fields already match. For example, only EXTENSION
              // changing from 200 to 201 gives one save, one cache swap and one publish.
              if (modified)
              {

                context.Entry(storedUser).State = System.Data.Entity.EntityState.Modified;

                int result = context.SaveChanges();

                var cachedUser = (from user in users
                                  where user.FENSATIX_USER_ID == storedUser.FENSATIX_USER_ID
                                  select user).Single();

                // The entry must be removed before adding the saved row: an Add alone would see an
                // equal key and keep the stale object.
                users.Remove(cachedUser);
                users.Add(storedUser);

                RedisAccess.PublishFensatixUserID(storedUser.FENSATIX_USER_ID);

                RefreshAccountLocations(cachedUser.FENSATIX_USER_ID);

              }
            }
            else if (removeMissing)
            {

              pendingUsers.Add(changedUser);

            }
            else
            {

              throw new Exception(@"not in userlist");

            }

          }

        }

        if (removeMissing)
        {

          var missingUsers = new List<FENSATIX_USER>();

          // For example, with serverId 5, cached users alice and bob on server 5, and a batch
          // holding alice and carol, bob is deactivated here while carol was queued above if she
          // had no active row.
          foreach (var cachedUser in from user in users
                                     where user.FENSATIX_SERVER_ID == serverId
                                     select user)
          {

            if (
              !(from candidate in changedUsers
                where candidate.FENSATIX_SERVER_ID == cachedUser.FENSATIX_SERVER_ID && candidate.USER_NAME == cachedUser.USER_NAME
                select candidate
                ).Any())
            {

              missingUsers.Add(cachedUser);

            }

          }

          foreach (var missingUser in missingUsers)
          {

            using (var context = new ExclusiveEntities())
            {

              // This query does not filter on IS_ACTIVE. Single throws if no row, or more than one
              // row, matches the name and server.
              var storedUser = (from user in context.FENSATIX_USER
                                where user.FENSATIX_SERVER_ID == missingUser.FENSATIX_SERVER_ID &&
                                      user.USER_NAME == missingUser.USER_NAME
                                select user).Single();

              storedUser.IS_ACTIVE = false;
              storedUser.DELETE_TIME = DateTime.UtcNow;

              context.Entry(storedUser).State = System.Data.Entity.EntityState.Modified;
              context.SaveChanges();

              var removed = users.Remove(missingUser);

              RedisAccess.PublishFensatixUserID(storedUser.FENSATIX_USER_ID);

            }
          }
        }
      }
      finally
      {

        usersLock.ExitWriteLock();

      }

      // Runs only after the write lock has been released, because LoginUserToPBX takes the same
      // non-recursive lock itself.
      if (pendingUsers.Any())
      {

        this.LoginUserToPBX(pendingUsers);

      }

    }


    /// <summary>
    /// Uses one context for the whole batch. It inserts unseen users, reactivates a single
    /// deactivated stored row, and logs every other case as a conflict without throwing.
    /// </summary>
    public void LoginUserToPBX(IEnumerable<UserInfo> addedUsers)
    {

      try
      {

        usersLock.EnterWriteLock();

        using (var context = new ExclusiveEntities())
        {

          foreach (var addedUser in addedUsers)
          {

            var cachedUsers = from user in users
                              where user.USER_NAME == addedUser.USER_NAME &&
                                    user.FENSATIX_SERVER_ID == addedUser.FENSATIX_SERVER_ID
                              select user;

            var storedUsers = from user in context.FENSATIX_USER
                              where user.USER_NAME == addedUser.USER_NAME &&
                                    user.FENSATIX_SERVER_ID == addedUser.FENSATIX_SERVER_ID
                              select user;

            // Neither the cache nor any stored row, active or not, has this name and server, so a
            // fresh row is inserted.
            if (!(cachedUsers.Any() || storedUsers.Any()))
            {
              //new user, add it

              var newUser = new FENSATIX_USER();

              newUser.FENSATIX_SERVER_ID = addedUser.FENSATIX_SERVER_ID;
              newUser.USER_NAME = addedUser.USER_NAME;
              newUser.DISPLAY_NAME = addedUser.DISPLAY_NAME;
              newUser.EXTENSION = addedUser.EXTENSION;
              newUser.IS_ADMIN = addedUser.IS_ADMIN;
              newUser.ADD_TIME = addedUser.TIME;
              newUser.IS_ACTIVE = true;
              newUser.HAS_ACCESS = true;
              newUser.STATUS_PERIOD = -1;
              newUser.HAS_CALL_ACCESS = addedUser.IS_ADMIN;

              newUser = context.FENSATIX_USER.Add(newUser);
              int result = context.SaveChanges();

              var added = users.Add(newUser);

              // The id is read only after SaveChanges, so it comes from the saved row.
              RedisAccess.PublishFensatixUserID(newUser.FENSATIX_USER_ID);

              RefreshAccountLocations(newUser.FENSATIX_USER_ID);

              continue;

            }

            // Entered when the user is not cached, or when its cache entry is marked deleted and
            // inactive. A cached active user skips straight to the conflict log.
            if (!cachedUsers.Any() ||
                cachedUsers.Any(user => user.DELETE_TIME.HasValue && !user.IS_ACTIVE))
            {

              // Zero or several stored rows fall through to the conflict log below.
              if (storedUsers.Count() == 1)
              {

                var storedUser = storedUsers.Single();

                var existingUser = (from user in context.FENSATIX_USER
                                    where user.FENSATIX_USER_ID == storedUser.FENSATIX_USER_ID
                                    select user).Single();

                if (existingUser.FENSATIX_USER_ID == storedUsers.Single().FENSATIX_USER_ID)
                {

                  existingUser.DISPLAY_NAME = addedUser.DISPLAY_NAME;
                  existingUser.EXTENSION = addedUser.EXTENSION;
                  existingUser.IS_ADMIN = addedUser.IS_ADMIN;
                  existingUser.ADD_TIME = addedUser.TIME;
                  existingUser.IS_ACTIVE = true;
                  existingUser.HAS_ACCESS = true;
                  existingUser.STATUS_PERIOD = -1;
                  existingUser.HAS_CALL_ACCESS = addedUser.IS_ADMIN;
                  existingUser.DELETE_TIME = null;  // RESET TIME
                  context.Entry(existingUser).State = System.Data.Entity.EntityState.Modified;
                  context.SaveChanges();

                  var previousUsers = from user in users
                                      where user.FENSATIX_USER_ID == existingUser.FENSATIX_USER_ID
                                      select user;


                  // Removes the old entry by its id so the Add below stores the reactivated row
                  // instead of being ignored as a duplicate key.
                  if (previousUsers.Count() == 1)
                  {

                    var removed = users.Remove(previousUsers.Single());

                  }

                  users.Add(existingUser);

                  RedisAccess.PublishFensatixUserID(existingUser.FENSATIX_USER_ID);

                  RefreshAccountLocations(existingUser.FENSATIX_USER_ID);


                  continue;

                }

                ErrorLog.LogInfo(@"Conflicting user: {0}, {1}", addedUser.USER_NAME, addedUser.FENSATIX_SERVER_ID);

                continue;

              }

            }

            // Reached when the user is cached and active, or when the stored row count is not one.
            ErrorLog.LogInfo(@"Conflicting user: {0}, {1}", addedUser.USER_NAME, addedUser.FENSATIX_SERVER_ID);

          }

        }

      }
      finally
      {

        usersLock.ExitWriteLock();

      }

    }

    /// <summary>
    /// Deactivates each listed user that is in the cache, stamping DELETE_TIME with the time
    /// carried in the input. The first user not in the cache throws and stops the batch, but users
    /// already handled stay saved and removed.
    /// </summary>
    public void FailLoginUserFromOnlyPBX(IEnumerable<UserInfo> deletedUsers)
    {


      try
      {

        usersLock.EnterWriteLock();

        foreach (var deletedUser in deletedUsers)
        {

          var cachedUsers = from user in users
                            where user.USER_NAME == deletedUser.USER_NAME &&
                                  user.FENSATIX_SERVER_ID == deletedUser.FENSATIX_SERVER_ID
                            select user;

          if (cachedUsers.Any())
          {

            var cachedUser = cachedUsers.Single();

            using (var context = new ExclusiveEntities())
            {

              var storedUser = (from user in context.FENSATIX_USER
                                where user.FENSATIX_USER_ID == cachedUser.FENSATIX_USER_ID
                                select user).Single();

              storedUser.IS_ACTIVE = false;
              storedUser.DELETE_TIME = deletedUser.TIME;

              context.Entry(storedUser).State = System.Data.Entity.EntityState.Modified;
              context.SaveChanges();

              var removed = users.Remove(cachedUser);

              RedisAccess.PublishFensatixUserID(storedUser.FENSATIX_USER_ID);

              RefreshAccountLocations(storedUser.FENSATIX_USER_ID);

              continue;

            }

          }

          throw new Exception($"deleted user is not in userList");

        }

      }
      finally
      {

        usersLock.ExitWriteLock();

      }

    }

    /// <summary>
    /// Looks up a cached user by id under the read lock and returns null when none matches. The
    /// object returned is the one held in the cache, not a copy.
    /// </summary>
    public FENSATIX_USER tr(long userId)
    {

      FENSATIX_USER user = null;

      try
      {

        usersLock.EnterReadLock();

        var matches = from cached in users
                      where cached.FENSATIX_USER_ID == userId
                      select cached;

        if (matches.Any())
        {

          user = matches.Single();

        }


      }
      finally
      {

        usersLock.ExitReadLock();

      }

      return user;

    }

    /// <summary>
    /// When exactly one cached user has this name, it is returned whatever serverId says. With
    /// several matches, serverId picks one, and a serverId of 0 returns null. For example, if alice
    /// exists on servers 1 and 2, serverId 2 gives the server 2 entry and 0 gives null.
    /// </summary>
    public FENSATIX_USER GetPBXServerUser(string userName, long serverId = 0)
    {

      FENSATIX_USER user = null;

      try
      {

        usersLock.EnterReadLock();

        var matches = from cached in users
                      where cached.USER_NAME == userName
                      select cached;

        if (matches.Any())
        {

          if (matches.Count() == 1)
          {

            user = matches.Single();

          }
          else if (serverId != 0)
          {

            matches = from cached in matches
                      where cached.FENSATIX_SERVER_ID == serverId
                      select cached;

            if (matches.Any())
            {

              user = matches.Single();

            }

          }
        }


      }
      finally
      {

        usersLock.ExitReadLock();

      }

      return user;

    }

    public IEnumerable<FENSATIX_USER> GetPBXServerUsers(long serverId)
    {

      IEnumerable<FENSATIX_USER> result;

      try
      {

        usersLock.EnterReadLock();

        var matches = from cached in users
                      where cached.FENSATIX_SERVER_ID == serverId
                      select cached;

        if (matches.Any())
        {

          // ToList runs the lazy query while the read lock is held. Returning the query itself
          // would enumerate the set later, outside the lock.
          result = matches.ToList();

        }
        else
        {

          result = new List<FENSATIX_USER>();

        }


      }
      finally
      {

        usersLock.ExitReadLock();

      }

      return result;

    }

    /// <summary>
    /// Drops any cached entry with this id and reloads the row from the database. If the row no
    /// longer exists, the user is left out of the cache and null is returned.
    /// </summary>
    public FENSATIX_USER UpdateTimeActiveAndReturnUser(long userId)
    {

      FENSATIX_USER user = null;

      try
      {

        usersLock.EnterWriteLock();

        int removedCount = users.RemoveWhere(cached => cached.FENSATIX_USER_ID == userId);

        using (var context = new ExclusiveEntities())
        {

          // Find does not check IS_ACTIVE, so an inactive row found here is put back into the
          // cache.
          user = context.FENSATIX_USER.Find(userId);

          if (user != null)
          {

            var added = users.Add(user);

          }

        }

      }
      finally
      {

        usersLock.ExitWriteLock();

      }

      return user;

    }

    /// <summary>
    /// Treats two users as the same cache key when both USER_NAME and FENSATIX_SERVER_ID are equal.
    /// The database id and all other fields are ignored.
    /// </summary>
    private sealed class UserKeyComparer : System.Collections.Generic.EqualityComparer<FENSATIX_USER>
    {
      public UserKeyComparer()
      {
      }

      public override bool Equals(FENSATIX_USER u1, FENSATIX_USER u2)
      {
        if (((u1.USER_NAME == u2.USER_NAME) && (System.Nullable<long>.Equals(u1.FENSATIX_SERVER_ID, u2.FENSATIX_SERVER_ID))))
          return true;

        return false;

      }

      public override int GetHashCode(FENSATIX_USER user)
      {
        // XOR of the two key hashes, so users that Equals treats as equal always get the same
        // hash.
        var hash = user.USER_NAME.GetHashCode() ^ user.FENSATIX_SERVER_ID.GetHashCode();
        return hash;
      }
    }

  }
}
