/*
 * A flag holder whose Cancel method sets canceled to true for any code that later reads the field.
 */
namespace NorviVan
{
    public class CombatMaybeEnded {
        public bool canceled;

        public void Cancel() {
            canceled = true;
        }
    }
}
