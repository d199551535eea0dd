/*
 * Templated control exposing a sequence of ProfileInfoItem values for its template to render. The
 * default is one empty List created at registration, so every instance without its own value
 * shares that same list object.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls.Primitives;
using Gml.Launcher.Models;

namespace Gml.Launcher.Views.Components;

public class ProfileInfoComponent : TemplatedControl
{
    public static readonly StyledProperty<IEnumerable<ProfileInfoItem>> ProfileInfoItemsProperty =
        AvaloniaProperty.Register<ProfileInfoComponent, IEnumerable<ProfileInfoItem>>(nameof(ProfileInfoItems),
            new List<ProfileInfoItem>());

    public IEnumerable<ProfileInfoItem> ProfileInfoItems
    {
        get => GetValue(ProfileInfoItemsProperty);
        set => SetValue(ProfileInfoItemsProperty, value);
    }
}
