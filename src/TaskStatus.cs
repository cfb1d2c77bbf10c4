namespace Lib.Tasks {
    public enum TaskStatus {
        /// <summary>
        /// First member, so a default-initialised status is Created.
        /// </summary>
        Created     // 已建立:  可准备开始, 不可暂停.
        , PrepareToStarting // 正在准备中...
        , PrepareToStarted  // 已准备好: 可取消, 可开始(Dispatcher分发).
        , Starting  // 正在启动中...
        , Started   // 已启动: 不可准备, 不可开始, 可取消, 可暂停.
        , Pausing   // 正在暂停中...
        , Paused    // 已暂停: 可准备, 不可开始, 可取消, 不可暂停.
        , Canceling // 正在取消中...
        , Canceled  // 已取消: 可准备, 不可开始, 不可暂停, 不可取消.
        , Faulted   // 发生错误: 可准备, 不可开始, 不可暂停, 不可取消.
        , Finished  // 成功完成: 可准备, 不可开始, 不可暂停, 不可取消.
    };
}
