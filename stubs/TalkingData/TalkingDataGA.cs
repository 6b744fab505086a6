// Stand-in for the TalkingData game analytics SDK (global namespace): prints each call.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class TalkingDataGA
{
    public static void OnStart(string appId, string channelId)
    {
        Debug.Log($"[TalkingData] OnStart {appId} {channelId}");
    }

    public static void OnEnd()
    {
        Debug.Log("[TalkingData] OnEnd");
    }

    public static void OnEvent(string actionId, Dictionary<string, object> parameters)
    {
        var text = parameters == null ? "" : string.Join(",", parameters.Select(p => $"{p.Key}={p.Value}"));
        Debug.Log($"[TalkingData] OnEvent {actionId} {text}");
    }
}

public enum AccountType
{
    ANONYMOUS
}

public class TDGAAccount
{
    private readonly string accountId;

    private TDGAAccount(string accountId)
    {
        this.accountId = accountId;
    }

    public static TDGAAccount SetAccount(string accountId)
    {
        Debug.Log($"[TalkingData] SetAccount {accountId}");
        return new TDGAAccount(accountId);
    }

    /// <summary>
    /// This only logs. The type is neither kept on this object nor reported anywhere, whereas the
    /// SDK records it for the account.
    /// </summary>
    public void SetAccountType(AccountType type)
    {
        Debug.Log($"[TalkingData] SetAccountType {accountId} {type}");
    }
}

public static class TDGAMission
{
    public static void OnBegin(string missionId)
    {
        Debug.Log($"[TalkingData] Mission OnBegin {missionId}");
    }

    public static void OnCompleted(string missionId)
    {
        Debug.Log($"[TalkingData] Mission OnCompleted {missionId}");
    }

    public static void OnFailed(string missionId, string cause)
    {
        Debug.Log($"[TalkingData] Mission OnFailed {missionId} {cause}");
    }
}

public static class TDGAItem
{
    public static void OnUse(string item, int number)
    {
        Debug.Log($"[TalkingData] Item OnUse {item} {number}");
    }
}
