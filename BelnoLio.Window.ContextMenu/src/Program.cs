/*
 * Forwards command-line arguments, taken as file paths, to a JDAddinHelper that adds them as
 * documents; with no arguments it exits.
 */
using BelnoLio.AddIn.Helper;

namespace BelnoLio.Window.ContextMenu
{
    class Program
    {
        static void Main(string[] args)
        {
            /*当去掉右键菜单的时候 args为0 所以不作为处理*/
            if (args.Length != 0)
            {
           

                SendToBelnoLio(args);   //当取消右键的时候不启动这个方法
            }
        

         

        }

        static void SendToBelnoLio(string[] args)
        {
            var helper = new JDAddinHelper();

            // The whole array is passed unchanged, so each argument counts as one path.
            helper.SendPathsToAddDocument(args);
         

        }



    }
}
