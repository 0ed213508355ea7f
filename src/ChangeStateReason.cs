/*
 * Reasons for a state change; NOREASON is pinned to 0 and the rest count up from 1.
 */
using UnityEngine;

public enum ChangeStateReason
{
    NOREASON = 0,
    CHANGE_LOGIN,
    CHANGE_ICON,
    CHANGE_WAITING
}
