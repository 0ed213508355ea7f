/*
 * Mission script with no overrides; every IgMissionScript default applies.
 */
using UnityEngine;

public class Empty : IgMissionScript
{
}
