// Stand-in for GalaSoft MvvmLight (not served by any registry): only the members CydeTro calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace GalaSoft.MvvmLight
{
    /// <summary>Base of the view models: property change notification, design-mode check, cleanup.</summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        static bool? designMode;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>True when running inside a XAML designer (false when WPF is not there at all, e.g. under Mono).</summary>
        public static bool IsInDesignModeStatic
        {
            get
            {
                if (designMode == null)
                {
                    try { designMode = ReadDesignMode(); } catch { designMode = false; }
                }
                return designMode.Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool ReadDesignMode() => (bool)DependencyPropertyDescriptor
            .FromProperty(DesignerProperties.IsInDesignModeProperty, typeof(FrameworkElement)).Metadata.DefaultValue;

        /// <summary>Raises PropertyChanged; null or empty means "all properties".</summary>
        public virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, newValue)) return false;
            field = newValue;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected bool Set<T>(string propertyName, ref T field, T newValue) => Set(ref field, newValue, propertyName);

        protected bool Set<T>(Expression<Func<T>> propertyExpression, ref T field, T newValue)
            => Set(ref field, newValue, GetPropertyName(propertyExpression));

        static string GetPropertyName<T>(Expression<Func<T>> expression)
        {
            var member = (expression?.Body as MemberExpression)?.Member;
            if (member == null) throw new ArgumentException("Expected a property access such as () => Name", nameof(expression));
            return member.Name;
        }

        /// <summary>Unregisters this view model from the default messenger.</summary>
        public virtual void Cleanup() => Messenger.Default.Unregister(this);
    }
}
