/*
 * Holds what to do when a transfer target already exists, one answer each for a smaller, same-size
 * or larger target, all Ask by default.
 */
namespace FTPRushCore.Models
{
    public class TargetExistRule
    {
        public TargetExist TargetIsSmaller;
        public TargetExist TargetIsSame;
        public TargetExist TargetIsLarger;

        public TargetExistRule()
        {
            TargetIsSmaller = TargetExist.Ask;
            TargetIsSame = TargetExist.Ask;
            TargetIsLarger = TargetExist.Ask;
        }
    }
}
