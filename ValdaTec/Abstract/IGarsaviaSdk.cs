/*
 * Declares an asynchronous credential check of a username and password, with an optional nullable
 * time of the previous check.
 */
using System;
using System.Threading.Tasks;
using ValdaTec.Models.GarsaviaApi;

namespace ValdaTec.Abstract
{
    public interface IGarsaviaSdk
    {
        Task<bool> CheckCredentials(string username, string password, DateTime? lastCheck = null);
    }
}
