/*
 * Opens the password-protected LiteDB file at AppPaths.Database, deriving the database password
 * from the user's password instead of using it directly.
 */
using System;
using LiteDB;
using System.Security.Cryptography;
using System.Text;

namespace dorlenex
{
    public class Database
    {
        public LiteDatabase instance;

    	public Database(string password)
        {
            string passwordString = password+"<PASSWORD_SALT>";
            byte[] hashedBytes;

            using (MD5 md5 = MD5.Create())
            {
                hashedBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(passwordString));
            }

            // The 16-byte MD5 digest becomes 32 lowercase hex characters, for example "A1-B2-..."
            // turns into "a1b2...", which is the password LiteDB receives.
            password = BitConverter.ToString(hashedBytes).Replace("-", "").ToLower();

            instance = new LiteDatabase(new ConnectionString
            {
                Filename = AppPaths.Database,
                Password = password
            });
        }
    }
}
