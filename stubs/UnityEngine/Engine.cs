// Stand-in for the Unity engine: the GameObject and its frame loop, and the engine's static helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour
	{
		internal bool started;

		public GameObject gameObject { get; internal set; }
	}

	public class GameObject
	{
		const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
		private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

		public T AddComponent<T>() where T : MonoBehaviour, new()
		{
			T component = new T();
			component.gameObject = this;
			components.Add(component);
			return component;
		}

		/// <summary>
		/// Runs one frame as the engine does: Start once for a component new to it, then Update for each
		/// component, then the frame count advances.
		/// </summary>
		public void RunFrame()
		{
			foreach (MonoBehaviour component in components.ToArray())
			{
				if (!component.started)
				{
					component.started = true;
					SendMessage("Start", component, null);
				}
				SendMessage("Update", component, null);
			}
			Time.frameCount++;
		}

		/// <summary>
		/// A method no component has is skipped silently here; Unity by default logs a no-receiver
		/// error.
		/// </summary>
		public void SendMessage(string methodName, object value)
		{
			foreach (MonoBehaviour component in components.ToArray())
				SendMessage(methodName, component, new[] { value });
		}

		static void SendMessage(string methodName, MonoBehaviour component, object[] args)
		{
			MethodInfo method = component.GetType().GetMethod(methodName, Flags);
			if (method == null)
				return;
			method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, args, null);
		}
	}

	public static class Time
	{
		public static int frameCount { get; internal set; }
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Console.WriteLine(message);
		}
	}

	public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, Android }

	public static class Application
	{
		public static string persistentDataPath
		{
			// A fixed folder here; Unity builds it from the company and product names.
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "UploadAndDownload"); }
		}

		public static RuntimePlatform platform
		{
			get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer; }
		}
	}
}
