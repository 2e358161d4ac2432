using UnityEngine;

    public class Square
    {
        public int[] upper = new int[2];
        public int[] lower = new int[2];

        public int[] Center() {
            return new int[] { (upper[0] + lower[0]) / 2, (upper[1] + lower[1]) / 2 };
        }

        public Square(int a, int b, int c, int d) {
            upper = new int[] { a, b };
            lower = new int[] { c, d };
        }
    }
