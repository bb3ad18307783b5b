/*
 * Defines an exception hierarchy rooted at ApiException. Callers can catch any client failure with
 * one handler, or catch the login, missing-session and organization cases separately.
 */
using System;

namespace EInvVat.DDApiClient.Exceptions
{
    public class ApiException : Exception
    {
        public ApiException()
        {
        }

        public ApiException(string message) :
            base(message)
        {
        }
    }

    public class LoginException : ApiException
    {
        public LoginException(string message) :
            base(message)
        {
        }
    }

    public class NoSessionException : ApiException
    {
        public NoSessionException()
        {
        }

        public NoSessionException(string message) :
            base(message)
        {
        }
    }

    public class OrganizationNotSelectedException : ApiException
    {
        /// <summary>
        /// Only this type carries data, the organization id it was built with. Its constructor
        /// passes no message, so Message holds the framework's default text.
        /// </summary>
        public long OrganizationId { get; private set; }

        public OrganizationNotSelectedException(long organizationId)
        {
            OrganizationId = organizationId;
        }
    }
}
