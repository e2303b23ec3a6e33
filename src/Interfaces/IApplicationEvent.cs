/*
 * Gives an application event a settable trigger time and a string naming who triggered it.
 */
namespace dalrimex.Core.Interfaces;

public interface IApplicationEvent {
    DateTime TriggeredAt { get; set; }
    string TriggeredBy { get; set; }
}
