/*
 * Three operation phases; Idle is first and so the default.
 */
namespace PortableManager.App.Controls {
    internal enum OperationPhase { Idle, Busy, Done }
}
