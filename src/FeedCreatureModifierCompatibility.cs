/*
 * Reaches two optional creature mods through reflection at runtime, so that a level change or
 * growth keeps the modifiers those mods put on a creature. Each mod's methods are looked up once,
 * on first use, and cached in static fields until Shutdown clears them. For CL&LC, infusion and
 * extra effect are read as strings, the level is changed, and the strings are parsed back into the
 * mod's enums and set again. For CreatureManager, modifiers are copied from one creature to
 * another, or saved to a string and restored from it. Reflective calls catch and debug-log their
 * exceptions and return empty or false.
 */
using System;
using System.Linq;
using System.Reflection;

namespace FeedLikeGrandma
{
  internal static class FeedCreatureModifierCompatibility
  {
    /// <summary>
    /// Marks that a CL&amp;LC lookup was tried; _cllcApiAvailable holds its result. A failed lookup
    /// is not retried until Shutdown resets this flag.
    /// </summary>
    private static bool _cllcApiResolved;
    private static bool _cllcApiAvailable;
    private static Type _cllcInfusionType;
    private static Type _cllcExtraEffectType;
    private static MethodInfo _cllcGetInfusionCreature;
    private static MethodInfo _cllcGetExtraEffectCreature;
    private static MethodInfo _cllcSetInfusionCreature;
    private static MethodInfo _cllcSetExtraEffectCreature;
    /// <summary>
    /// The three CreatureManager methods are cached separately, so one can be null while the others
    /// are usable.
    /// </summary>
    private static bool _creatureManagerApiResolved;
    private static MethodInfo _creatureManagerInheritModifiers;
    private static MethodInfo _creatureManagerCaptureModifierState;
    private static MethodInfo _creatureManagerRestoreModifierState;

    /// <summary>
    /// Clearing the flags makes the next call look up both APIs again among the assemblies loaded
    /// at that time.
    /// </summary>
    internal static void Shutdown()
    {
      _cllcApiResolved = false;
      _cllcApiAvailable = false;
      _cllcInfusionType = null;
      _cllcExtraEffectType = null;
      _cllcGetInfusionCreature = null;
      _cllcGetExtraEffectCreature = null;
      _cllcSetInfusionCreature = null;
      _cllcSetExtraEffectCreature = null;
      _creatureManagerApiResolved = false;
      _creatureManagerInheritModifiers = null;
      _creatureManagerCaptureModifierState = null;
      _creatureManagerRestoreModifierState = null;
    }

    internal static void CaptureCllcModifiers(Character character, out string infusion, out string extraEffect)
    {
      // Both outputs start empty, so a null character, a missing API or a throwing call all yield
      // empty strings.
      infusion = string.Empty;
      extraEffect = string.Empty;
      if (character == null || !TryResolveCllcApi()) return;
      try
      {
        // ToString on the returned enum gives its member name, which TrySetCllcEnum later parses
        // back. A null result becomes an empty string.
        infusion = _cllcGetInfusionCreature?.Invoke(null, new object[] { character })?.ToString() ?? string.Empty;
        extraEffect = _cllcGetExtraEffectCreature?.Invoke(null, new object[] { character })?.ToString() ?? string.Empty;
      }
      catch (Exception ex)
      {
        FeedLikeGrandmaPlugin.Log.LogDebug("Could not capture CL&LC data for " + character.name + ": " + ex.Message);
        infusion = string.Empty;
        extraEffect = string.Empty;
      }
    }

    internal static void RestoreCllcModifiers(Character character, string infusion, string extraEffect)
    {
      // TrySetCllcEnum skips blank values, so an empty captured string leaves that modifier as it
      // is instead of clearing it.
      if (character == null || !TryResolveCllcApi()) return;
      TrySetCllcEnum(_cllcSetInfusionCreature, _cllcInfusionType, character, infusion, "infusion");
      TrySetCllcEnum(_cllcSetExtraEffectCreature, _cllcExtraEffectType, character, extraEffect, "extra effect");
    }

    internal static void SetLevelPreservingCllcModifiers(Character character, int level)
    {
      // The state is read before SetLevel runs, and the finally block writes it back even if
      // SetLevel throws. The exception still propagates after the restore.
      CaptureCllcModifiers(character, out var infusion, out var extraEffect);
      try
      {
        character.SetLevel(level);
      }
      finally
      {
        RestoreCllcModifiers(character, infusion, extraEffect);
      }
    }

    internal static void InheritCreatureManagerModifiers(Character source, Character target)
    {
      // The lookup runs on the first call only. When InheritModifiers is not found, growth goes on
      // without copying modifiers.
      ResolveCreatureManagerApi();
      if (_creatureManagerInheritModifiers == null) return;
      try
      {
        _creatureManagerInheritModifiers.Invoke(null, new object[] { source, target });
      }
      catch (Exception ex)
      {
        FeedLikeGrandmaPlugin.Log.LogDebug("Could not inherit CreatureManager modifiers during growth: " + ex.Message);
      }
    }

    internal static string CaptureCreatureManagerModifierState(Character character)
    {
      ResolveCreatureManagerApi();
      if (_creatureManagerCaptureModifierState == null) return string.Empty;
      try
      {
        // A result that is not a string is turned into an empty string by the as cast.
        return _creatureManagerCaptureModifierState.Invoke(null, new object[] { character }) as string ?? string.Empty;
      }
      catch (Exception ex)
      {
        FeedLikeGrandmaPlugin.Log.LogDebug("Could not capture CreatureManager modifier state: " + ex.Message);
        return string.Empty;
      }
    }

    internal static bool RestoreCreatureManagerModifierState(Character character, string serializedState)
    {
      ResolveCreatureManagerApi();
      // A blank state returns false without a call. False is also returned when the method is
      // missing, throws, or returns something other than a bool.
      if (_creatureManagerRestoreModifierState == null || string.IsNullOrWhiteSpace(serializedState)) return false;
      try
      {
        object result = _creatureManagerRestoreModifierState.Invoke(null, new object[] { character, serializedState });
        // Only a boxed true counts as success.
        return result is bool b && b;
      }
      catch (Exception ex)
      {
        FeedLikeGrandmaPlugin.Log.LogDebug("Could not restore CreatureManager modifier state: " + ex.Message);
        return false;
      }
    }

    private static void TrySetCllcEnum(MethodInfo method, Type enumType, Character character, string value, string label)
    {
      if (method == null || enumType == null || string.IsNullOrWhiteSpace(value)) return;
      try
      {
        // The parse ignores case, so names captured through ToString read back. A name the enum
        // does not define throws, gets logged, and leaves that modifier unset.
        object enumValue = Enum.Parse(enumType, value, ignoreCase: true);
        method.Invoke(null, new object[] { character, enumValue });
      }
      catch (Exception ex)
      {
        FeedLikeGrandmaPlugin.Log.LogDebug("Could not restore CL&LC " + label + " '" + value + "' for " + character.name + ": " + ex.Message);
      }
    }

    private static bool TryResolveCllcApi()
    {
      if (_cllcApiResolved) return _cllcApiAvailable;
      // The flag is set before the lookup, so a lookup that throws is not retried on later calls.
      _cllcApiResolved = true;
      try
      {
        // The assembly is matched by its simple name among the assemblies already loaded. If it
        // loads after the first call, it stays unavailable until Shutdown.
        Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == "CreatureLevelControl");
        Type apiType = assembly?.GetType("CreatureLevelControl.API");
        _cllcInfusionType = assembly?.GetType("CreatureLevelControl.CreatureInfusion");
        _cllcExtraEffectType = assembly?.GetType("CreatureLevelControl.CreatureExtraEffect");
        if (apiType == null || _cllcInfusionType == null || _cllcExtraEffectType == null)
        {
          _cllcApiAvailable = false;
          return false;
        }

        _cllcGetInfusionCreature = FindCllcGetter(apiType, "GetInfusionCreature");
        _cllcGetExtraEffectCreature = FindCllcGetter(apiType, "GetExtraEffectCreature");
        _cllcSetInfusionCreature = FindCllcSetter(apiType, "SetInfusionCreature", _cllcInfusionType);
        _cllcSetExtraEffectCreature = FindCllcSetter(apiType, "SetExtraEffectCreature", _cllcExtraEffectType);
        // All four methods must be found. A partial match counts as unavailable, so capture and
        // restore both do nothing.
        _cllcApiAvailable = _cllcGetInfusionCreature != null && _cllcGetExtraEffectCreature != null
          && _cllcSetInfusionCreature != null && _cllcSetExtraEffectCreature != null;
        return _cllcApiAvailable;
      }
      catch (Exception ex)
      {
        FeedLikeGrandmaPlugin.Log.LogDebug("Could not resolve CL&LC API: " + ex.Message);
        _cllcApiAvailable = false;
        return false;
      }
    }

    private static MethodInfo FindCllcGetter(Type apiType, string name)
    {
      // Matches a public static method with this name and a single parameter that accepts a
      // Character. If several overloads match, the first one wins.
      return apiType.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(method => method.Name == name
        && method.GetParameters() is { Length: 1 } parameters && parameters[0].ParameterType.IsAssignableFrom(typeof(Character)));
    }

    private static MethodInfo FindCllcSetter(Type apiType, string name, Type enumType)
    {
      // The second parameter must be exactly the mod's enum type, so the parsed enum value can be
      // passed in directly.
      return apiType.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(method => method.Name == name
        && method.GetParameters() is { Length: 2 } parameters
        && parameters[0].ParameterType.IsAssignableFrom(typeof(Character)) && parameters[1].ParameterType == enumType);
    }

    private static void ResolveCreatureManagerApi()
    {
      if (_creatureManagerApiResolved) return;
      _creatureManagerApiResolved = true;
      Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == "CreatureManager");
      Type manager = assembly?.GetType("CreatureManager.CreatureModifierManager");
      Type api = assembly?.GetType("CreatureManager.CreatureManagerModifierApi");
      // Each method is looked up by its exact parameter types. InheritModifiers may be non-public,
      // while the two state methods must be public. Any method not found stays null, and its
      // caller then does nothing.
      _creatureManagerInheritModifiers = manager?.GetMethod("InheritModifiers", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Character), typeof(Character) }, null);
      _creatureManagerCaptureModifierState = api?.GetMethod("CaptureModifierState", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Character) }, null);
      _creatureManagerRestoreModifierState = api?.GetMethod("RestoreModifierState", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(Character), typeof(string) }, null);
    }
  }
}
