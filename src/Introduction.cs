/*
 * Plain data holder with one settable string property, name.
 */
using System;

namespace jsViewdemo
{
    class Introduction
    {
        public String name { get; set; }
    }
}
