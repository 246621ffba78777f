namespace LannoVio.App.Controls;

/// <summary>
/// An overlay with BlocksInput set takes the taps that land on it, so the views beneath it get none.
/// </summary>
public static class ModalOverlay
{
    public static readonly BindableProperty BlocksInputProperty = BindableProperty.CreateAttached(
        "BlocksInput", typeof(bool), typeof(ModalOverlay), false, propertyChanged: OnBlocksInputChanged);

    public static bool GetBlocksInput(BindableObject view) => (bool)view.GetValue(BlocksInputProperty);

    public static void SetBlocksInput(BindableObject view, bool value) => view.SetValue(BlocksInputProperty, value);

    private static void OnBlocksInputChanged(BindableObject bindable, object oldValue, object newValue)
    {
        // An empty tap recognizer makes the overlay itself the target of a tap.
        if (newValue is true && bindable is View view)
        {
            view.InputTransparent = false;
            view.GestureRecognizers.Add(new TapGestureRecognizer());
        }
    }
}
