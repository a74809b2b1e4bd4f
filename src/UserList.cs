using System;
using System.Collections.Generic;

namespace HikvisionDVRViewer
{
    // ==================== KULLANICI KAYITLARI (users.json) ====================
    public class UserList
    {
        /// <summary>
        /// Defaults to an empty list, so users.json without a Users array loads as no users.
        /// </summary>
        public List<User> Users { get; set; } = new List<User>();
    }

    public class User
    {
        /// <summary>
        /// Empty-string defaults keep these fields non-null after construction.
        /// </summary>
        public string FullName { get; set; } = "";
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        public string Password { get; set; } = "";
        public string Country { get; set; } = "";
        public string Phone { get; set; } = "";
        public DateTime CreatedDate { get; set; }
    }
}
