# seedance-qingyu 视频插件占位
