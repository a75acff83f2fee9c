/*
 * ProfileData holds per-label totals of time, memory and call count, and the Profile class keeps
 * these entries in a list looked up by label.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

internal class ProfileData
{
	public string label;
	public double time;
	public long memory;
	public int numCalls;

	public ProfileData()
	{
		time = 0.0;
		memory = 0;
		numCalls = 0;
	}
}

public static class Profile
{
	public static bool enabled = false;

	public static int nestDepth = 0;
	private static string title;
	private static DateTime startTime;
	private static DateTime prevTime;
	private static long startMemory;
	private static long prevMemory;
	private static List<ProfileData> data;

	public static void Start(string _title)
	{
	}

	public static void Record(string label)
	{
	}

	public static void End()
	{
	}

	// Internal

	private static ProfileData Find(string label)
	{
		// Linear scan that returns the first entry with a matching label, or null when none
		// matches.
		for (int i = 0; i < data.Count; i++) {
			if (data[i].label == label)
				return data[i];
		}
		return null;
	}
}
