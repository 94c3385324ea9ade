// Stand-in for the game's small collection helpers: a weighted random selection and per-type lists of live instances.
using System;
using System.Collections.Generic;

namespace RoR2
{
    /// <summary>Values with weights; Evaluate maps a number in [0, 1) onto them in proportion to weight.</summary>
    public partial class WeightedSelection<T>
    {
        public partial struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        public ChoiceInfo[] choices = new ChoiceInfo[0];
        int count;
        float totalWeight;

        public int Count => count;

        public void AddChoice(T value, float weight)
        {
            if (count == choices.Length) Array.Resize(ref choices, Math.Max(4, count * 2));
            choices[count++] = new ChoiceInfo { value = value, weight = weight };
            totalWeight += weight;
        }

        public ChoiceInfo GetChoice(int index)
        {
            if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index));
            return choices[index];
        }

        public T Evaluate(float normalizedIndex)
        {
            if (count == 0) throw new InvalidOperationException("Cannot evaluate an empty selection");
            float target = normalizedIndex * totalWeight;
            float sum = 0f;
            for (int i = 0; i < count; i++)
            {
                sum += choices[i].weight;
                if (target < sum) return choices[i].value;
            }
            return choices[count - 1].value;
        }
    }

    /// <summary>Live instances per type, kept by the types themselves as they are enabled and disabled.</summary>
    public static partial class InstanceTracker
    {
        static class Instances<T>
        {
            internal static readonly List<T> list = new List<T>();
        }

        public static List<T> GetInstancesList<T>() => Instances<T>.list;

        internal static void Add<T>(T instance) => Instances<T>.list.Add(instance);

        internal static void Remove<T>(T instance) => Instances<T>.list.Remove(instance);
    }
}
