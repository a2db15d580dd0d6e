/*
 * Guards the Hangfire dashboard with HTTP Basic authentication. Authorize reads the Authorization
 * header, Base64-decodes it and splits it into user and password. It grants access when any
 * configured HangfireUserCredentials entry accepts the pair. Otherwise Challenge sets a 401 with a
 * Basic realm and returns false. Each credential entry keeps only a SHA-1 hash of its password,
 * set through the write-only Password property, and ValidateUser hashes the candidate the same way
 * before comparing.
 */
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Resultado.Api.Middleware
{
    public class DashboardAuthorization : IDashboardAuthorizationFilter
    {
        /// <summary>
        /// Checked on every dashboard request; Any stops at the first entry that validates.
        /// </summary>
        public IEnumerable<HangfireUserCredentials> Users { get; }

        public DashboardAuthorization(IEnumerable<HangfireUserCredentials> users)
        {
            Users = users;
        }

        public bool Authorize(DashboardContext dashboardContext)
        {
            var httpContext = dashboardContext.GetHttpContext();
            var header = (string)httpContext.Request.Headers["Authorization"];

            if (!string.IsNullOrWhiteSpace(header))
            {
                var authValues = AuthenticationHeaderValue.Parse(header);
                if ("Basic".Equals(authValues.Scheme, StringComparison.InvariantCultureIgnoreCase))
                {
                    var parameter = Encoding.UTF8.GetString(Convert.FromBase64String(authValues.Parameter));
                    var parts = parameter.Split(':');
                    // Requires at least one colon; "ana" alone falls through to the challenge.
                    // Split keeps every piece, so "ana:x:y" yields password "x".
                    if (parts.Length > 1)
                    {
                        var username = parts[0];
                        var password = parts[1];

                        // Blank names or passwords go to the challenge here, so ValidateUser's
                        // ArgumentNullException paths are not reached from Authorize.
                        if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
                            return Users.Any(user => user.ValidateUser(username, password)) || Challenge(httpContext);
                    }
                }
            }

            return Challenge(httpContext);
        }

        /// <summary>
        /// Always returns false, so Authorize can write "valid || Challenge(...)" and still deny
        /// access after sending the 401.
        /// </summary>
        private bool Challenge(HttpContext context)
        {
            context.Response.StatusCode = 401;
            context.Response.Headers.Append("WWW-Authenticate", "Basic realm=\"Hangfire Dashboard\"");
            context.Response.WriteAsync("Authentication is required.");

            return false;
        }
    }

    public class HangfireUserCredentials
    {
        public string Username { get; set; }
        public byte[] PasswordSha1Hash { get; set; }

        /// <summary>
        /// Write-only: assigning replaces PasswordSha1Hash with the hash of the UTF-8 bytes, and
        /// the plain text is not stored.
        /// </summary>
        public string Password
        {
            set
            {
                using (var sha1 = SHA1.Create())
                {
                    PasswordSha1Hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(value));
                }
            }
        }

        public bool ValidateUser(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username))
                throw new ArgumentNullException("login");

            if (string.IsNullOrWhiteSpace(password))
                throw new ArgumentNullException("password");

            // Usernames compare ordinally and case-sensitively, so "Admin" does not match "admin".
            if (username != Username)
                return false;

            byte[] passwordHash;

            using (var sha1 = SHA1.Create())
            {
                passwordHash = sha1.ComputeHash(Encoding.UTF8.GetBytes(password));
            }

            // Compares the two arrays byte by byte. An entry whose Password was never set has a
            // null hash and never matches.
            return System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(passwordHash, PasswordSha1Hash);
        }
    }
}
