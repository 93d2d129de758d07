/*
 * Lets a plugin Toggle value be read as a bool through an extension method.
 */
using System;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static FeedLikeGrandma.FeedLikeGrandmaPlugin;
using Object = UnityEngine.Object;
using Random = System.Random;
using Debug = System.Diagnostics.Debug;

namespace FeedLikeGrandma;

public static class ToggleExtensions
{
	public static bool IsOn(this FeedLikeGrandmaPlugin.Toggle value)
	{
		// Only On gives true; every other value, even an undefined cast number, gives false.
		return value == FeedLikeGrandmaPlugin.Toggle.On;
	}
}
