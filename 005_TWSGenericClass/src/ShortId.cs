/*
 * Builds random identifiers from a static alphabet and a static Random, both set up by the static
 * constructor and replaceable through SetCharacters, SetSeed and Reset. The shorter Generate
 * overloads pass through to the three-argument form, which adds digits and/or "-_!" to a per-call
 * copy of the alphabet without changing the stored one. Calling SetSeed with a fixed value makes
 * later output repeatable.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Telvirex.TWS.GenericClass {
   public class ShortId {
      private static Random seedRandom;
      private static string characters;

      /// <summary>
      /// Generate a ShortId
      /// </summary>
      /// <param name="useNumbers">use Numbers</param>
      /// <param name="useSpecial">use special character</param>
      public static string Generate(bool useNumbers = false, bool useSpecial = true) {
         // The upper bound of Next is exclusive, so the length is 7 to 14.
         int len = seedRandom.Next(7, 15);
         return Generate(useNumbers, useSpecial, len);
      }

      /// <summary>
      /// Generate a ShortId
      /// </summary>
      /// <param name="useNumbers">use Numbers</param>
      /// <param name="useSpecial">use special character</param>
      public static string Generate(bool useNumbers, bool useSpecial, int length) {
         StringBuilder str_build = new StringBuilder(characters);

         if (useNumbers) str_build.Append("0123456789");
         if (useSpecial) str_build.Append("-_!");

         // With the defaults, chars is the 52 letters plus "-_!", giving 55 choices per position.
         string chars = str_build.ToString();
         char[] id = new char[length];
         for (int i = 0; i < length; i++) {
            int x = seedRandom.Next(0, chars.Length);
            id[i] = chars[x];
         }
         return new string(id);
      }
      public static string Generate(int length) {
         return Generate(false, true, length);
      }
      public static void SetCharacters(string characters) {
         if (string.IsNullOrWhiteSpace(characters)) {
            throw new ArgumentException("Characters cannot be empty or all whitespaces.");
         }
         // Spaces, tabs and line breaks are removed before the length check, so "a b" counts as
         // two characters.
         characters = characters.Replace(" ", "")
            .Replace("\r", "").Replace("\n", "").Replace("\t", "");
         if (characters.Length < 20) {
            throw new InvalidOperationException("Must atleast 20 characters.");
         }
         ShortId.characters = characters;
      }

      public static void SetSeed(int seed) {
         seedRandom = new Random(seed);
      }
      public static void Reset() {
         seedRandom = new Random();
         characters = "abcdefghijklmnopqrstuvwxyz" + "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
      }
      static ShortId() {
         seedRandom = new Random();
         characters = "abcdefghijklmnopqrstuvwxyz" + "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
      }

   }
}
