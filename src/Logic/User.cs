/*
 * Turns stored users into Logic.User objects that carry their role and the ids of that role's
 * permissions. It finds the signed-in user through the EndpointUser principal on
 * HttpContext.Current. GetCurrent reads that id and passes it to Get, which loads the user with
 * role and permissions and maps the row through FromData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Telrevel.Data;

namespace Telrevel.Logic
{
    public enum Permission
    {
        /// <summary>
        /// Compared against stored PermissionId values, so the number must match the database's id
        /// for this permission.
        /// </summary>
        CanApproveTime = 1
    }

    public class Role
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public partial class User
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }
        public string MobileNumber { get; set; }
        public string EmailAddress { get; set; }
        public Role Role { get; set; }

        /// <summary>
        /// Empty unless FromData fills it, so a User built any other way is allowed nothing.
        /// </summary>
        private int[] permissionIds = new int[0];

        /// <summary>
        /// True when the user's role holds the permission.
        /// </summary>
        public bool IsAllowed(Permission permission)
        {
            return permissionIds.Contains((int)permission);
        }

        /// <summary>
        /// The signed-in user, whose Id is on HttpContext.Current.User; null when there is none.
        /// </summary>
        public static User GetCurrent()
        {
            var userId = GetCurrentUserId();
            return userId == null ? null : Get(userId.Value);
        }

        public static int? GetCurrentUserId()
        {
            // Null when there is no HTTP context or its principal is not an EndpointUser.
            return (HttpContext.Current?.User as EndpointUser)?.Id;
        }

        public static User Get(int id)
        {
            using (var database = new TelrevelDataContext())
            {
                // Include loads the role and its permissions in the same query, so FromData can
                // still read them after the context is disposed.
                return FromData(database.Users.Include("Role.RolePermissions").FirstOrDefault(u => u.Id == id));
            }
        }

        public static string GetName(int? userId)
        {
            using (var database = new TelrevelDataContext())
            {
                // A user id that matches no user gives null.
                return database.Users.Where(u => u.Id == userId).Select(u => u.Fullname).FirstOrDefault();
            }
        }

        public static int? GetRoleId(int? userId)
        {
            using (var database = new TelrevelDataContext())
            {
                return database.Users.Where(u => u.Id == userId).Select(u => u.RoleId).FirstOrDefault();
            }
        }

        private static User FromData(Data.User user)
        {
            // Lets Get return null for an id that matches no user.
            if (user == null)
                return null;

            return new User()
            {
                Id = user.Id,
                FirstName = user.FirstName,
                LastName = user.LastName,
                FullName = user.Fullname,
                MobileNumber = user.MobileNumber,
                EmailAddress = user.Email,
                Role = user.Role == null ? null : new Role() { Id = user.Role.Id, Name = user.Role.Name },
                permissionIds = user.Role == null ? new int[0] : user.Role.RolePermissions.Select(p => p.PermissionId).ToArray()
            };
        }
    }
}
