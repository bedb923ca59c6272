// Stand-in for the game's own assembly: ZRoutedRpc. Routed RPCs are dispatched locally by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    // Sequence number of the last routed call.
    private long m_id;

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name] = f; }

    public void Unregister(string name)
    {
        m_functions.Remove(name);
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(Everybody, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // targetPeerID is ignored, so every call runs on this peer. The game sends the call to the
        // target peer and runs it here only when the target is this peer or Everybody.
        m_id++;
        if (m_functions.TryGetValue(methodName, out Delegate f))
        {
            RpcDispatch.Invoke(f, ZDOMan.GetSessionID(), parameters);
        }
    }
}

// Calls a registered RPC delegate with the sender first, as the game's RPC methods expect.
internal static class RpcDispatch
{
    internal static void Invoke(Delegate f, long sender, object[] parameters)
    {
        parameters = parameters ?? new object[0];
        object[] args = new object[parameters.Length + 1];
        args[0] = sender;
        Array.Copy(parameters, 0, args, 1, parameters.Length);
        try
        {
            f.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
        }
    }
}
