/*
 * Entity classes for users, their roles, the links from roles to permissions, and the tokens
 * issued to mobile clients. A user points to an optional role through RoleId and Role, and owns a
 * collection of MobileToken rows. Each token points back to its user through UserId and User. The
 * navigation properties are declared virtual, which is the form Entity Framework uses for lazy
 * loading.
 */
using System;
using System.Collections.Generic;

namespace Telrevel.Data
{
    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string HashedPassword { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Fullname { get; set; }
        public string MobileNumber { get; set; }
        /// <summary>
        /// The id is nullable, so a user can have no role, and Role is then null.
        /// </summary>
        public int? RoleId { get; set; }
        public bool Deleted { get; set; }

        public virtual Role Role { get; set; }
        public virtual ICollection<MobileToken> MobileTokens { get; set; }
    }

    public class Role
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public virtual ICollection<RolePermission> RolePermissions { get; set; }
    }

    public class RolePermission
    {
        public int Id { get; set; }
        public int RoleId { get; set; }
        public int PermissionId { get; set; }
    }

    public class MobileToken
    {
        public int Id { get; set; }
        public Guid Token { get; set; }
        public int UserId { get; set; }
        public DateTime IssuedTimestamp { get; set; }
        public DateTime ExpiresTimestamp { get; set; }
        public DateTime? LastTokenRenewedTimestamp { get; set; }

        public virtual User User { get; set; }
    }
}
