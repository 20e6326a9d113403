/*
 * Directory lookup contract. It resolves the signed-in user, that user's object ids, Guid and UPN,
 * and finds users, groups or both by name fragment, object id or group membership. Some lookups
 * also have a BackgroundTask variant. GetSignalRCurrentUserId takes the ClaimsPrincipal as an
 * argument, and GetMemberships fills a list passed by ref.
 */
using BiPortal.Models.DTOs;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace BiPortal.Classes.DirectoryServices;

internal interface IDirectoryActions
{
    Task<CurrentUser> GetSignedInUser();
    Task<List<string>> GetSignedInObjectIds();

    Task<List<Guid>> GetSignedInObjectGuids();
    Guid GetCurrentUserId();

    Guid GetSignalRCurrentUserId(ClaimsPrincipal user);
    string GetCurrentUserUpn();
    Task<UserOrGroup> GetUser(string idOrUpn);
    Task<List<UserOrGroup>> GetGroupsByNameFragment(string fragment);
    Task<List<UserOrGroup>> GetUsersByNameFragment(string fragment);
    Task<List<UserOrGroup>> GetPrincipalsByNameFragment(string fragment);
    Task<List<UserOrGroup>> GetObjectsByObjectIds(List<string> Guids);
    Task<List<UserOrGroup>> GetObjectsByObjectIdsBackgroundTask(List<string> Guids);
    Task<List<UserOrGroup>> GetMembersByGroup(string Guid);
    Task<List<UserOrGroup>> GetMembersByGroupBackgroundTask(string Guid);
    void GetMemberships(ref List<MembershipDebug> memberships);
}
