/*
 * Declares a no-argument callback delegate, an extension-type enum in which Instance and
 * Instantiate both equal zero, and an action-lookup interface.
 */
using UnityEngine;

public delegate void OnExtVoidCallbackHandler();

public enum XExtType
{
    eExtType_Instance = 0,
    eExtType_Instantiate = eExtType_Instance,
    eExtType_Singleton,
    eExtType_Wordy,
}

public interface IExtActionHandler
{
    string GetActionName(string actionType);

    bool HasAction(string actionType);
}
