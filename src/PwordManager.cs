/*
 * Checks and changes the single password kept in Settings as PasswordHash. The value is compared
 * as given, with an exact, case-sensitive string match. Each success is saved to the settings file
 * at once.
 */
using DaldeRel.Extentions;
using System;

namespace DaldeRel
{
    public class PwordManager
    {
        public enum PwChangeError
        {
            Success = 0,
            OldPwWrong = 1,
            PwsAreEqual = 2,
            EmptyParameter = 3,
            EmptyArray = 4,
            ParameterOutOfRange = 5
        }
        /// <summary>
        /// On success it returns the previous LastLogin and stores the current time in its place.
        /// On failure, or for a null or empty input, it returns 1970-01-01 so callers can tell the
        /// cases apart.
        /// </summary>
        public static DateTime Login(string pwd)
        {
            var lastLogin = Settings.CurrentConfiguration.LastLogin;
            if (!pwd.IsEmpty())
            {
                if (Settings.CurrentConfiguration.PasswordHash.Equals(pwd))
                {
                    Settings.CurrentConfiguration.LastLogin = DateTime.Now;
                    InternLog.Log("Login: successful! - LastLogin: " + Settings.CurrentConfiguration.LastLogin.ToLogTimeString(), InternLog.Level.MSG);
                    Settings.Save();
                    return lastLogin;
                }
            }
            InternLog.Log("Login: Hash mismatched! access denied", InternLog.Level.ERR);
            return new DateTime(1970,1,1);
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure decides the code. A null array
        /// gives 4, a length other than 2 gives 5, and a null or empty element gives 3. Equal old
        /// and new values give 2, a wrong old password gives 1, and anything else gives 0 and
        /// saves. For example, ["a","a"] returns 2 even when "a" is not the current password.
        /// </summary>
        public static int ChangePwd(string[] oldNewPwd)
        {
            string errMsg = "";
            int RetVal = (int)PwChangeError.Success;
            if (oldNewPwd != null)
            {
                if (oldNewPwd.Length == 2)
                {
                    if (!(oldNewPwd[0].IsEmpty() || oldNewPwd[1].IsEmpty()))
                    {
                        if (!oldNewPwd[0].Equals(oldNewPwd[1]))
                        {
                            if (Settings.CurrentConfiguration.PasswordHash.Equals(oldNewPwd[0]))
                            {
                                InternLog.Log("Password change was successful", InternLog.Level.MSG);
                                Settings.CurrentConfiguration.PasswordHash = oldNewPwd[1];
                                Settings.Save();
                            }
                            else
                            {
                                errMsg = "the old password is wrong";
                                RetVal = (int)PwChangeError.OldPwWrong;
                            }
                        }
                        else
                        {
                            errMsg = "the parameters are equal";
                            RetVal = (int)PwChangeError.PwsAreEqual;
                        }
                    }
                    else
                    {
                        errMsg = "the parameters have no content";
                        RetVal = (int)PwChangeError.EmptyParameter;
                    }
                }
                else
                {
                    errMsg = "number of the parameters are wrong";
                    RetVal = (int)PwChangeError.ParameterOutOfRange;
                }
            }
            else
            {
                errMsg = "the array is null";
                RetVal = (int)PwChangeError.EmptyArray;
            }
            // Every failure is logged with its text and numeric code; a success only logs the
            // message above.
            if (RetVal != (int)PwChangeError.Success)
                InternLog.Log("Password can not changes: " + errMsg + " (code "+ RetVal +")", InternLog.Level.ERR);
            return RetVal;
        }
    }
}
