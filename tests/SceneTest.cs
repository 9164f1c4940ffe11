/*
 * Gives each test an empty engine world and helpers to build objects and run frames. The
 * constructor and Dispose both reset EngineHost, so one test's objects and log messages do not
 * leak into the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spaces.Tests
{
    /// <summary>
    /// Each test gets an empty world; objects are built as a loaded scene builds them: fields set
    /// before Awake and OnEnable run.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly List<(string Text, LogType Type)> Logs = new();

        protected SceneTest()
        {
            EngineHost.Reset();
            Application.logMessageReceived += OnLog;
        }

        public virtual void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineHost.Reset();
        }

        private void OnLog(string text, string stackTrace, LogType type) => Logs.Add((text, type));

        protected IEnumerable<string> Warnings => Logs.Where(l => l.Type == LogType.Warning).Select(l => l.Text);

        /// <summary>
        /// The object starts inactive so that AddComponent does not run Awake or OnEnable before
        /// the fields are set; activating it afterwards runs them with the values already in place.
        /// </summary>
        protected static T Spawn<T>(string name, Transform parent = null, params (string Field, object Value)[] fields) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            if (parent != null) go.transform.SetParent(parent);
            var component = go.AddComponent<T>();
            foreach (var (field, value) in fields) EngineHost.SetField(component, field, value);
            go.SetActive(true);
            return component;
        }

        /// <summary>
        /// Sets fields on an existing object without toggling it, so its lifecycle callbacks do not
        /// run again.
        /// </summary>
        protected static T With<T>(T target, params (string Field, object Value)[] fields)
        {
            foreach (var (field, value) in fields) EngineHost.SetField(target, field, value);
            return target;
        }

        /// <summary>
        /// Steps count times with deltaTime each: Frames(50) makes 50 steps of 0.02, and a count of
        /// zero or less makes none.
        /// </summary>
        protected static void Frames(int count, float deltaTime = 0.02f)
        {
            for (var i = 0; i < count; i++) EngineHost.Step(deltaTime);
        }
    }
}
